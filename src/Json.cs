/*
 * Parses UTF-8 JSON bytes into a typed object under strict rules. A first pass builds a
 * JsonDocument only to walk the tree and reject repeated property names at any depth. A second
 * pass deserializes with shared options that need exact camelCase names and refuse unknown
 * members. Parse failures and a null result both become UpdateException "invalid_json".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DALROTIX.Portal.Update;

public static class Json
{
    /// <summary>
    /// Both passes use this MaxDepth of 16, so they share one nesting limit.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 16,
    };

    public static T Read<T>(ReadOnlySpan<byte> bytes)
    {
        try
        {
            using var document = JsonDocument.Parse(bytes.ToArray(), new JsonDocumentOptions { MaxDepth = Options.MaxDepth });
            RejectDuplicates(document.RootElement);
            // A literal JSON null deserializes to null and is reported as invalid_json.
            return JsonSerializer.Deserialize<T>(bytes, Options) ?? throw new UpdateException("invalid_json");
        }
        catch (JsonException)
        {
            throw new UpdateException("invalid_json");
        }
    }

    private static void RejectDuplicates(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                // Names are compared ordinally, so "version" and "Version" are different names.
                if (!names.Add(property.Name))
                {
                    throw new UpdateException("duplicate_json_key");
                }

                RejectDuplicates(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in value.EnumerateArray())
            {
                RejectDuplicates(child);
            }
        }
    }
}
