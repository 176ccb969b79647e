/*
 * Cleaning workplace folder lists is delegated to PinnedFolders.Clean. ListConverter reads a JSON
 * array of folder strings. It also accepts entries that are objects, taking the string items of
 * each object's "Folders" array. Write always emits a flat array of strings, so reading and then
 * writing turns the object form into the plain form.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sic.Core.State;

/// <summary>Explicit workplace folders, cleaned like the pin list.</summary>
public static class WorkplaceFolders
{
    public static List<string> Clean(IEnumerable<string>? folders) => PinnedFolders.Clean(folders);

    /// <summary>Reads current lists and also the folders of object-shaped workplaces from an earlier format.</summary>
    public sealed class ListConverter : JsonConverter<List<string>>
    {
        public override List<string>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Anything other than an array, including null, fails the whole read.
            if (reader.TokenType != JsonTokenType.StartArray) throw new JsonException("Workplaces must be a list of folders.");
            var result = new List<string>();
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                switch (reader.TokenType)
                {
                    case JsonTokenType.String: result.Add(reader.GetString()!); break;
                    case JsonTokenType.StartObject:
                        // ParseValue consumes the whole object and leaves the reader on its end,
                        // so the loop resumes at the next element. Property names match ignoring
                        // case. Non-string items, and objects without Folders, add nothing.
                        using (var document = JsonDocument.ParseValue(ref reader))
                            foreach (var property in document.RootElement.EnumerateObject())
                                if (string.Equals(property.Name, "Folders", StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.Array)
                                    result.AddRange(property.Value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!));
                        break;
                    // Numbers, booleans, nulls and nested arrays are rejected instead of being
                    // skipped.
                    default: throw new JsonException("A workplace must be a folder path.");
                }
            }
            // Entries are returned as read, duplicates included; cleaning happens separately
            // through Clean.
            return result;
        }
        public override void Write(Utf8JsonWriter writer, List<string> value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            foreach (var folder in value) writer.WriteStringValue(folder);
            writer.WriteEndArray();
        }
    }
}
