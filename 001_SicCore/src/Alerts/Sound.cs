/*
 * Wraps a catalog sound's id, display name and flags around a render delegate whose WAV bytes are
 * produced lazily and then reused. Building the catalog therefore renders nothing until a sound's
 * Image or Seconds is read, and Seconds reads Image, so it too triggers the render.
 */
namespace Sic.Core.Alerts;

/// <summary>
/// One catalog sound: an identifier, a name and a render to its WAV image.
/// </summary>
/// <remarks>
/// Rendered once on first use and cached.
/// </remarks>
public sealed class Sound
{
    private readonly Lazy<byte[]> _image;

    /// <summary>One catalog sound; <paramref name="render"/> runs once, on <see cref="Image"/>'s first read.</summary>
    public Sound(string id, string name, bool builtIn, bool cut, Func<byte[]> render)
    {
        Id = id;
        Name = name;
        BuiltIn = builtIn;
        Cut = cut;
        // Lazy's default thread-safe mode runs render at most once, even under concurrent first
        // reads; if render throws, the exception is cached and rethrown on every later read.
        _image = new Lazy<byte[]>(render);
    }

    /// <summary>The identifier a saved choice names.</summary>
    public string Id { get; }

    /// <summary>What a choice page shows.</summary>
    public string Name { get; }

    /// <summary>Bundled with the app, or imported.</summary>
    public bool BuiltIn { get; }

    /// <summary>Whether a new sound cuts this one off rather than stacking on it.</summary>
    public bool Cut { get; }

    /// <summary>The WAV image.</summary>
    public byte[] Image => _image.Value;

    /// <summary>The image's length in seconds.</summary>
    public double Seconds => WavImage.Seconds(Image);

    /// <summary>Whether two sound ids name the same sound — ids are case-blind.</summary>
    public static bool SameId(string first, string second) =>
        string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
}
