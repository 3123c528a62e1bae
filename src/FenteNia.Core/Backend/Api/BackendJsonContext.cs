using System.Text.Json.Serialization;

namespace FenteNia.Core.Backend.Api
{
    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(LinkRequest))]
    [JsonSerializable(typeof(LinkResponse))]
    [JsonSerializable(typeof(CacheRequest))]
    [JsonSerializable(typeof(CacheResponse))]
    [JsonSerializable(typeof(CommandsResponse))]
    [JsonSerializable(typeof(HandledRequest))]
    [JsonSerializable(typeof(HandledResponse))]
    [JsonSerializable(typeof(StatusRequest))]
    [JsonSerializable(typeof(StatusResponse))]
    internal sealed partial class BackendJsonContext : JsonSerializerContext
    {
    }
}
