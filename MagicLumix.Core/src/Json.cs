/*
 * Serializes with camel-case names, omitted nulls and relaxed escaping. Sorted makes output
 * deterministic by rebuilding every object with its keys in ordinal order before writing it
 * indented.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace MagicLumix.Core;

public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        IncludeFields = false
    };
    private static readonly JsonSerializerOptions Pretty = new(Options) { WriteIndented = true };
    public static byte[] Sorted<T>(T value)
    {
        var node = JsonSerializer.SerializeToNode(value, Options);
        // A null value is written as the text null.
        return Encoding.UTF8.GetBytes(Sort(node)?.ToJsonString(Pretty) ?? "null");
    }
    /// <summary>
    /// JSON that is literally null raises CameraError; malformed JSON still raises JsonException.
    /// </summary>
    public static T Decode<T>(byte[] data) =>
    JsonSerializer.Deserialize<T>(data, Options) ?? throw new CameraError("Unreadable JSON");
    /// <summary>
    /// Children are deep-cloned because a JsonNode may have only one parent, and attaching the
    /// originals to the new containers would throw.
    /// </summary>
    private static JsonNode? Sort(JsonNode? node) => node switch
    {
        JsonObject o => new JsonObject(o.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => KeyValuePair.Create(p.Key, Sort(p.Value?.DeepClone())))),
        JsonArray a => new JsonArray(a.Select(x => Sort(x?.DeepClone())).ToArray()),
        _ => node?.DeepClone()
    };
}
