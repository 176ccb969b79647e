/*
 * Fits a saved window rectangle onto the current monitor's work area. An unusable work area
 * returns the fallback. A saved size that is empty or barely on screen centres the fallback
 * instead. Otherwise the window is shrunk to the work area, and only the axes that shrank are
 * clamped. Every path keeps the saved Maximized flag.
 */
using System.Runtime;

namespace Sic.Core.State;

/// <summary>Monitor coordinates in physical pixels.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;
}

/// <summary>Restorable top-level geometry; work-area offsets may legitimately be negative.</summary>
public sealed record WindowPlacement(int X, int Y, int Width, int Height, bool Maximized)
{
    public const int MinVisibleWidth = 200, MinVisibleHeight = 120;

    public static WindowPlacement Fit(WindowPlacement saved, PixelRect workArea, WindowPlacement fallback)
    {
        if (workArea.Width <= 0 || workArea.Height <= 0) return fallback with { Maximized = saved.Maximized };
        if (saved.Width <= 0 || saved.Height <= 0 || !ShowsEnough(saved, workArea)) return Centre(fallback, workArea, saved.Maximized);
        var width = Math.Min(saved.Width, workArea.Width);
        var height = Math.Min(saved.Height, workArea.Height);
        // An axis that did not shrink keeps its saved offset, even if that offset is partly off
        // screen, because ShowsEnough has already required a minimum visible strip.
        var x = width < saved.Width ? Math.Clamp(saved.X, workArea.X, workArea.Right - width) : saved.X;
        var y = height < saved.Height ? Math.Clamp(saved.Y, workArea.Y, workArea.Bottom - height) : saved.Y;
        // The top edge is never placed above the work area.
        return new WindowPlacement(x, Math.Max(y, workArea.Y), width, height, saved.Maximized);
    }

    private static bool ShowsEnough(WindowPlacement saved, PixelRect workArea)
    {
        // Example: with a work area of 0,0,1920x1080, a window with X=1800 and width 800 shows
        // min(2600,1920)-1800 = 120 px. That is below 200, so the fallback is centred.
        var visibleWidth = Math.Min(saved.X + saved.Width, workArea.Right) - Math.Max(saved.X, workArea.X);
        var visibleHeight = Math.Min(saved.Y + saved.Height, workArea.Bottom) - Math.Max(saved.Y, workArea.Y);
        // Taking the minimum with the saved size lets a window smaller than the thresholds pass
        // when it is fully visible.
        return visibleWidth >= Math.Min(MinVisibleWidth, saved.Width) && visibleHeight >= Math.Min(MinVisibleHeight, saved.Height);
    }

    private static WindowPlacement Centre(WindowPlacement fallback, PixelRect workArea, bool maximized)
    {
        var width = Math.Clamp(fallback.Width, 1, workArea.Width);
        var height = Math.Clamp(fallback.Height, 1, workArea.Height);
        // Integer division centres the window, rounding down by up to one pixel.
        return new WindowPlacement(workArea.X + (workArea.Width - width) / 2, workArea.Y + (workArea.Height - height) / 2, width, height, maximized);
    }
}
