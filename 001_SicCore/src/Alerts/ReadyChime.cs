/*
 * Decides whether a ready notification may ring, given when the last one started, and renders the
 * chime as a WAV byte array through the shared recipe renderer. MayRing lets a ring through when
 * there was no earlier one or at least Gap has passed. Starts 1.9 s apart are refused, while
 * starts 2.0 s apart ring.
 */
namespace Sic.Core.Alerts;

// The built-in ready chime, rendered from its sound recipe.
/// <summary>The ready chime: timing and render.</summary>
/// <remarks>
/// The 44.1 kHz mono 16-bit PCM WAV is rendered with every note at <see cref="Peak"/>.
/// </remarks>
public static class ReadyChime
{
    // No new notification within this of the last one's start.
    /// <summary>The shortest gap between two rings.</summary>
    public static readonly TimeSpan Gap = TimeSpan.FromSeconds(2);

    /// <summary>The 44.1 kHz mono 16-bit PCM sample rate the WAV uses.</summary>
    public const int SampleRate = 44_100;

    // Every note at this fraction of full scale (~-10 dBFS).
    /// <summary>Every note's fraction of full scale (~-10 dBFS).</summary>
    public const double Peak = 0.3;

    /// <summary>Whether a notification at <paramref name="now"/> may ring, given the start of the last one. Inclusive at the gap: exactly <see cref="Gap"/> apart rings.</summary>
    public static bool MayRing(DateTimeOffset? last, DateTimeOffset now) =>
        last is not { } earlier || now - earlier >= Gap;

    /// <summary>
    /// Length renders the chime at the default peak once, on first read, and keeps only its
    /// duration. Lazy's default thread-safe mode makes concurrent first reads share one render.
    /// </summary>
    private static readonly Lazy<TimeSpan> RenderedLength = new(() => TimeSpan.FromSeconds(WavImage.Seconds(Render())));

    /// <summary>The chime's running length, rendered once and cached.</summary>
    public static TimeSpan Length => RenderedLength.Value;

    /// <summary>Render the chime's 44.1 kHz mono 16-bit PCM WAV image at <paramref name="peak"/> — <see cref="SoundRecipes.Chime"/> through the recipe renderer.</summary>
    public static byte[] Render(double peak = Peak) => SoundRecipes.Render(SoundRecipes.Chime, peak);
}
