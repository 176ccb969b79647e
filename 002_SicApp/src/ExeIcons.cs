/*
 * Reads an executable's own icon at one size as straight-alpha BGRA pixels, rows top down. Icons
 * drawn without an alpha channel take their transparency from the icon's mask. Null when the file
 * has no icon or Windows cannot draw it.
 */
using System.Runtime.InteropServices;

namespace Sic.App;

internal static class ExeIcons
{
    internal static byte[]? Read(string path, int size)
    {
        var icons = new IntPtr[1];
        if (PrivateExtractIconsW(path, 0, size, size, icons, IntPtr.Zero, 1, 0) < 1 || icons[0] == IntPtr.Zero) return null;
        try
        {
            if (!GetIconInfo(icons[0], out var info)) return null;
            var screen = GetDC(IntPtr.Zero);
            try
            {
                if (info.Color == IntPtr.Zero) return null;
                var pixels = Bits(screen, info.Color, size);
                if (pixels is null) return null;
                // A zero alpha everywhere means a colour-and-mask icon: a set mask bit is a clear pixel.
                if (AllClear(pixels) && Bits(screen, info.Mask, size) is { } mask)
                    for (var index = 3; index < pixels.Length; index += 4)
                        pixels[index] = mask[index - 3] == 0 ? (byte)255 : (byte)0;
                return pixels;
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, screen);
                DeleteObject(info.Color);
                DeleteObject(info.Mask);
            }
        }
        finally { DestroyIcon(icons[0]); }
    }

    private static byte[]? Bits(IntPtr context, IntPtr bitmap, int size)
    {
        // A negative height asks for the rows top down.
        var header = new BitmapInfoHeader { Size = 40, Width = size, Height = -size, Planes = 1, BitCount = 32 };
        var pixels = new byte[size * size * 4];
        return GetDIBits(context, bitmap, 0, (uint)size, pixels, ref header, 0) == size ? pixels : null;
    }

    private static bool AllClear(byte[] pixels)
    {
        for (var index = 3; index < pixels.Length; index += 4)
            if (pixels[index] != 0) return false;
        return true;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo { public bool IsIcon; public int HotspotX, HotspotY; public IntPtr Mask, Color; }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ColorsUsed, ColorsImportant;
        // BITMAPINFO's colour table, which a 32-bit request leaves unused.
        public int Colors0, Colors1, Colors2;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint PrivateExtractIconsW(string file, int index, int width, int height, IntPtr[] icons, IntPtr ids, uint count, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetIconInfo(IntPtr icon, out IconInfo info);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr window);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr window, IntPtr context);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(IntPtr context, IntPtr bitmap, uint start, uint lines, byte[] bits, ref BitmapInfoHeader info, uint usage);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr handle);
}
