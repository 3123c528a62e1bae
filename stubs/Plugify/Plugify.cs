// Stand-in for Plugify's managed API, which no package registry serves: only the members that
// FenteNia calls. The plug-in's folders are set by whoever loads it (stubs/PlugifyHost here); strings
// cross the native boundary as UTF-8 in unmanaged memory.
using System.Runtime.InteropServices;

namespace Plugify;

/// <summary>Base class of a managed plug-in; the loader fills its folders before OnPluginStart.</summary>
public class Plugin
{
    public string ConfigsDir { get; set; } = string.Empty;

    public string DataDir { get; set; } = string.Empty;

    public string LogsDir { get; set; } = string.Empty;
}

/// <summary>A native string: pointer to UTF-8 bytes and their length.</summary>
[StructLayout(LayoutKind.Sequential, Size = 24)]
public struct String192
{
    internal nint Data;
    internal nint Length;
}

/// <summary>A native one-byte boolean.</summary>
[StructLayout(LayoutKind.Sequential, Size = 1)]
public struct Bool8
{
    public byte Value;

    public static implicit operator bool(Bool8 value) => value.Value != 0;

    public static implicit operator Bool8(bool value) => new() { Value = value ? (byte)1 : (byte)0 };
}

public static unsafe class NativeMethods
{
    /// <summary>Makes a native string holding a copy of <paramref name="text"/>; release it with DestroyString.</summary>
    public static String192 ConstructString(string text)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        var data = Marshal.AllocHGlobal(Math.Max(bytes.Length, 1));
        Marshal.Copy(bytes, 0, data, bytes.Length);
        return new String192 { Data = data, Length = bytes.Length };
    }

    public static string GetStringData(String192* value)
        => value->Data == nint.Zero ? string.Empty : Marshal.PtrToStringUTF8(value->Data, (int)value->Length);

    public static void DestroyString(String192* value)
    {
        if (value->Data != nint.Zero)
            Marshal.FreeHGlobal(value->Data);
        *value = default;
    }
}
