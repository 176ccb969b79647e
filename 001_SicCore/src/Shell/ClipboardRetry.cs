/*
 * Runs a clipboard write and retries it only while it fails with the busy-clipboard HResult,
 * pausing longer before each retry. Waits sets both the pause lengths and how many retries are
 * allowed.
 */
namespace Sic.Core.Shell;

/// <summary>
/// Retries a clipboard operation while another process holds the clipboard open.
/// </summary>
public static class ClipboardRetry
{
    /// <summary><c>CLIPBRD_E_CANT_OPEN</c> (0x800401D0): the clipboard is held by another process, try again.</summary>
    public const int CantOpen = -2147221040;

    /// <summary>
    /// Runs <paramref name="write"/>, retrying it whenever the clipboard is busy, and returns how many attempts it took.
    /// </summary>
    /// <returns>The attempts taken: 1 on the first try, 5 when the fifth open finally succeeded.</returns>
    /// <exception cref="Exception">The last failure, when every attempt failed, or any failure other than a busy clipboard.</exception>
    /// <remarks>
    /// <paramref name="wait"/> is seamed for tests; the default is a plain <see cref="Thread.Sleep(TimeSpan)"/>, so the
    /// calling thread blocks briefly between attempts.
    /// </remarks>
    public static int Run(Action write, Action<TimeSpan>? wait = null)
    {
        ArgumentNullException.ThrowIfNull(write);
        // Four waits allow at most five attempts, because a busy failure on attempt 5 fails the
        // filter and propagates. In the worst case the pauses add up to 10+20+40+80 = 150 ms.
        for (var attempt = 1; ; attempt++)
        {
            // The exception filter runs before the stack unwinds, so any other failure, and the
            // last busy one, leaves with its original stack. Only failures that pass the filter
            // lead to a pause.
            try
            {
                write();
                return attempt;
            }
            catch (Exception failure) when (failure.HResult == CantOpen && attempt <= Waits.Count)
            {
                (wait ?? Thread.Sleep).Invoke(Waits[attempt - 1]);
            }
        }
    }

    /// <summary>
    /// The waits between attempts, one per retry.
    /// </summary>
    public static readonly IReadOnlyList<TimeSpan> Waits =
    [
        TimeSpan.FromMilliseconds(10),
        TimeSpan.FromMilliseconds(20),
        TimeSpan.FromMilliseconds(40),
        TimeSpan.FromMilliseconds(80),
    ];
}
