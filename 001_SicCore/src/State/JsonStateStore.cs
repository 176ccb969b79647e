/*
 * Reads and writes one JSON state file, such as settings.json or layout.json in the data folder.
 * A missing file gives the caller's fresh value; a file the parser rejects raises a
 * StateFileException and is left unchanged. Save writes a temporary file beside the target and
 * moves it over, so a crash mid-write never leaves half a file.
 */
using System.IO;
using System.Text.Json;

namespace Sic.Core.State;

/// <summary>One state file of type <typeparamref name="T"/>, read and written as indented JSON.</summary>
public sealed class JsonStateStore<T>(string path) where T : class
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public string FilePath { get; } = path;

    /// <summary>The stored value, <paramref name="fresh"/>'s when there is no file or it holds JSON null.</summary>
    public T Load(Func<T> fresh)
    {
        if (!File.Exists(FilePath)) return fresh();
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(FilePath), Options) ?? fresh();
        }
        catch (JsonException error)
        {
            throw StateFileException.FromJson(FilePath, error);
        }
    }

    public void Save(T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
        var temporary = FilePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(value, Options));
        File.Move(temporary, FilePath, overwrite: true);
    }
}
