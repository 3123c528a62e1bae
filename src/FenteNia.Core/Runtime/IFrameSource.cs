/*
 * Subscribe takes a per-frame callback and returns an IDisposable handle for it.
 */
namespace FenteNia.Core.Runtime;

public interface IFrameSource
{
    IDisposable Subscribe(Action onFrame);
}
