/*
 * Keeps each agent's icon as PNG frames in one directory, beside a stamp file recording what
 * produced them. UpdateAsync builds a fresh stamp and compares it with the one on disk. Only on a
 * mismatch does it delete the old files, write every frame through WriteFrameAsync, and write the
 * stamp last. FramePath and CachedSource answer from two in-memory dictionaries, which UpdateAsync
 * and Remove clear so that later reads go back to disk. MenuIcon resolves a menu icon from an
 * index file, and MenuFrameAsync composes a glyph over an antialiased rounded plate.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Sic.Core;
using Sic.Core.Agents;
using Sic.Core.Shell;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace Sic.App;

/// <summary>The agents' tab icons, kept as PNG frames on disk at the sizes they are drawn at, with
/// a stamp beside them naming the source file they were made from.</summary>
/// <remarks>The stamp records the source's path, length, write time, the reader's version and the
/// plate colour, so the frames are written again only when one of those changes.</remarks>
sealed class AgentIconCache(string directory)
{
    /// <summary>The two sizes a tab icon is written at.</summary>
    internal static readonly int[] Frames = [32, 48];
    /// <summary>The frames a menu library carries.</summary>
    internal static readonly int[] MenuFrames = [16, 20, 24, 32, 48];
    /// <summary>
    /// Part of every stamp, so changing it makes each stamp mismatch and forces all frames to be
    /// rewritten on the next update.
    /// </summary>
    private const string ReadVersion = "3";
    private const string MenuIndexFile = "menu-icons.txt";
    private const string MenuLibraryPattern = "menu-icons-*.dll";
    private string directory = directory;
    /// <summary>
    /// Holds CachedSource's answer per id, null included, so an agent with no icon isn't looked up
    /// on disk again.
    /// </summary>
    private readonly Dictionary<string, AgentIconSource?> _cached = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the File.Exists result per frame path; a cached false hides a frame written later
    /// until UpdateAsync or Remove empties the whole dictionary.
    /// </summary>
    private readonly Dictionary<string, bool> _framesOnDisk = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// An installed packaged app's tile logo, read from its manifest's VisualElements: the scaled
    /// Square44x44Logo file, its unplated form where the package ships one, and the tile's
    /// background colour; null when the app is not installed or has none.
    /// </summary>
    internal static PackagedAppLogo? PackagedLogo(string name)
    {
        try
        {
            var package = new Windows.Management.Deployment.PackageManager().FindPackagesForUser("").FirstOrDefault(each => each.Id.Name == name);
            if (package is null) return null;
            var folder = package.InstalledPath;
            var visual = System.Xml.Linq.XDocument.Load(Path.Combine(folder, "AppxManifest.xml")).Descendants()
                .FirstOrDefault(element => element.Name.LocalName == "VisualElements");
            if (visual?.Attribute("Square44x44Logo")?.Value is not { } logo) return null;
            var stem = Path.Combine(folder, Path.ChangeExtension(logo, null));
            string? Find(string pattern) => Directory.Exists(Path.GetDirectoryName(stem))
                ? Directory.EnumerateFiles(Path.GetDirectoryName(stem)!, Path.GetFileName(stem) + pattern).Order().LastOrDefault() : null;
            return new PackagedAppLogo(Find(".scale-*.png") ?? Path.Combine(folder, logo), visual.Attribute("BackgroundColor")?.Value ?? "",
                Find(".targetsize-*_altform-unplated.png"));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Diagnostics.Log($"packaged app {name}: {error.Message}");
            return null;
        }
    }

    /// <summary>The path of the written frame at about the requested size, or null if there isn't
    /// one; a request of 16px or less reads the 32px frame.</summary>
    internal string? FramePath(string id, double size)
    {
        // A request of 16 reads the 32px frame, while 20 or 40 reads the 48px frame.
        var path = Frame(id, size <= 16 ? 32 : 48);
        if (!_framesOnDisk.TryGetValue(path, out var on)) _framesOnDisk[path] = on = File.Exists(path);
        return on ? path : null;
    }

    /// <summary>The source the frames on disk were made from (its path, and its exe plate), read
    /// from its stamp; null if the source or any of the frames isn't there.</summary>
    internal AgentIconSource? CachedSource(string id)
    {
        if (_cached.TryGetValue(id, out var cached)) return cached;
        AgentIconSource? found = null;
        try
        {
            // The stamp's fields, split on '|', are path, length, write ticks, reader version and
            // plate; a missing stamp gives no fields.
            var fields = File.Exists(Stamp(id)) ? File.ReadAllText(Stamp(id)).Split('|') : [];
            // Only the path and the plate are used here, and an empty plate field counts as no
            // plate.
            if (fields.Length > 0 && File.Exists(fields[0])
                && Frames.All(frame => File.Exists(Frame(id, frame)))) found = new(fields[0], fields.Length > 4 && fields[4].Length > 0 ? fields[4] : null);
        }
        catch (IOException) // A stamp that can't be read is a stamp not there.
        {
        }
        return _cached[id] = found;
    }

    /// <summary>Makes the frames on disk match the source (and its plate), and says whether
    /// anything changed: false when the stamp and the frames are already current. A source that
    /// is gone removes the icon; one that can't be read is logged and removes it too.</summary>
    internal async Task<bool> UpdateAsync(string id, AgentIconSource? source)
    {
        // Both caches are dropped before the disk changes, so no stale answer survives the update.
        _cached.Remove(id);
        _framesOnDisk.Clear();
        if (source == null || !File.Exists(source.Path)) return Remove(id);
        var file = new FileInfo(source.Path);
        // Example: a source at C:\tools\a.exe of 2048 bytes with no plate gives
        // "C:\tools\a.exe|2048|<ticks>|3|", ending in an empty plate field.
        var stamp = $"{source.Path}|{file.Length}|{file.LastWriteTimeUtc.Ticks}|{ReadVersion}|{source.Plate ?? ""}";
        // The stamp must match exactly and every frame must exist; otherwise everything is
        // rewritten.
        if (File.Exists(Stamp(id)) && File.ReadAllText(Stamp(id)) == stamp
            && Frames.All(frame => File.Exists(Frame(id, frame))))
            return false; // Current: each agent brings the same at every launch, so this is what's asked most.
        // The old stamp goes first, so a write that fails midway never leaves a stamp vouching for
        // mixed frames.
        Remove(id);
        Directory.CreateDirectory(directory);
        // The icon is a convenience: a file that can't be turned into a picture is an agent without
        // one, not a failed launch.
        try
        {
            // The stamp is written only after all frames are written, so CachedSource trusts a
            // stamp only once a full set exists.
            foreach (var frame in Frames) await WriteFrameAsync(source.Path, Frame(id, frame), frame);
            await File.WriteAllTextAsync(Stamp(id), stamp);
        }
        catch (OutOfMemoryException) { throw; }
        catch (Exception error) // A file gone since the read, or the shell can't make a bitmap of it.
        {
            Diagnostics.Log($"agent icon {id} from {source.Path}: {error.Message}");
            // Deletes any frames already written, so a failure leaves no icon rather than a
            // partial one.
            Remove(id);
        }
        // Dropped again so the next CachedSource reads the stamp just written, or its absence.
        _cached.Remove(id);
        return true;
    }

    /// <summary>One written frame: an exe's icon read directly, a PNG decoded, anything else the
    /// shell's thumbnail of the file; scaled to the frame's size and written as a PNG.</summary>
    private static async Task WriteFrameAsync(string source, string path, int frame)
    {
        SoftwareBitmap bitmap;
        // When ExeIcons.Read yields nothing for an exe, the PNG branch can't match either, so the
        // exe falls through to the shell's thumbnail.
        if (source.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            && ExeIcons.Read(source, frame) is { } pixels)
            bitmap = SoftwareBitmap.CreateCopyFromBuffer(pixels.AsBuffer(), BitmapPixelFormat.Bgra8, frame, frame, BitmapAlphaMode.Straight);
        else if (source.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            // A PNG is decoded directly rather than through the shell's thumbnail.
            bitmap = await DecodeAsync(source);
        else
            bitmap = await ThumbnailAsync(await StorageFile.GetFileFromPathAsync(source), frame);
        // The bitmap is disposed once the PNG bytes are on disk.
        using (bitmap)
        {
            using var inMemory = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, inMemory);
            encoder.SetSoftwareBitmap(bitmap);
            // Scaling is set only when the decoded size differs; for example, a 256px PNG is
            // shrunk to 48px with Fant interpolation.
            if (bitmap.PixelWidth != frame || bitmap.PixelHeight != frame)
            {
                encoder.BitmapTransform.ScaledWidth = (uint)frame;
                encoder.BitmapTransform.ScaledHeight = (uint)frame;
                encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
            }
            await encoder.FlushAsync();
            // The encoded PNG is copied out of the memory stream; the seek rewinds it, because the
            // encoder wrote through that stream.
            var png = new byte[inMemory.Size];
            inMemory.Seek(0);
            await inMemory.ReadAsync(png.AsBuffer(), (uint)png.Length, InputStreamOptions.None);
            await File.WriteAllBytesAsync(path, png);
        }
    }

    private static async Task<SoftwareBitmap> DecodeAsync(string source)
    {
        await using var stream = File.OpenRead(source);
        // Decoded as premultiplied BGRA, whereas the exe path builds its bitmap from straight
        // alpha.
        return await (await BitmapDecoder.CreateAsync(stream.AsRandomAccessStream())).GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
    }
    private static async Task<SoftwareBitmap> ThumbnailAsync(StorageFile file, int frame)
    {
        // The shell's picture of the file, resized to the frame.
        using var thumbnail = await file.GetThumbnailAsync(ThumbnailMode.SingleItem, (uint)frame,
            ThumbnailOptions.ResizeThumbnail) ?? throw new InvalidOperationException("The shell has no picture of the file.");
        // A null thumbnail throws, and UpdateAsync treats that like any unreadable source.
        return await (await BitmapDecoder.CreateAsync(thumbnail)).GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
    }

    /// <summary>The notification menu's icon for an agent, as "library,-index": the library named
    /// on the first line of the index file, and the index the file lists for the agent. Null if
    /// there's no index, its library is gone, or it lists nothing for the agent.</summary>
    internal string? MenuIcon(string id)
    {
        try
        {
            // The first line names the library file within the directory, and each later line
            // reads "id=index"; a missing file throws an IOException and yields null.
            var lines = File.ReadAllLines(Path.Combine(directory, MenuIndexFile));
            if (lines.Length == 0 || !File.Exists(Path.Combine(directory, lines[0]))) return null;
            // A line holding more than one '=' splits into more than two parts and never matches.
            var frame = lines.Skip(1).Select(line => line.Split('=')).FirstOrDefault(parts => parts.Length == 2 && parts[0] == id);
            // Example: library "menu-icons-1.dll" and the line "agent=3" give
            // "<directory>\menu-icons-1.dll,-3", where the minus names a resource by id.
            return frame != null ? $"{Path.Combine(directory, lines[0])},-{frame[1]}" : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }
    /// <summary>Writes the menu library the Explorer menu shows the agents' icons from: one icon per
    /// agent with a cached frame, at every menu size on its plate, and the index naming the library
    /// and each agent's icon. Older libraries go when nothing holds them. False when it is current.</summary>
    internal async Task<bool> UpdateMenuLibraryAsync(IEnumerable<string> ids)
    {
        var groups = new List<IconGroup>();
        var lines = new List<string>();
        foreach (var id in ids)
        {
            if (FramePath(id, 48) is not { } cached) continue;
            var images = new List<IconImage>();
            foreach (var size in MenuFrames) images.Add(new IconImage(size, await MenuFrameAsync(cached, size, CachedSource(id)?.Plate)));
            groups.Add(new IconGroup(groups.Count + 1, images));
            lines.Add($"{id}={groups.Count}");
        }
        if (groups.Count == 0) return false;
        var library = IconLibrary.Build(groups);
        var name = IconLibrary.FileName(library);
        var index = Path.Combine(directory, MenuIndexFile);
        if (File.Exists(index) && File.ReadAllLines(index).SequenceEqual(lines.Prepend(name)) && File.Exists(Path.Combine(directory, name))) return false;
        await File.WriteAllBytesAsync(Path.Combine(directory, name), library);
        await File.WriteAllLinesAsync(index, lines.Prepend(name));
        foreach (var old in Directory.EnumerateFiles(directory, MenuLibraryPattern).Where(path => Path.GetFileName(path) != name))
            try { File.Delete(old); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        return true;
    }

    private static async Task<byte[]> MenuFrameAsync(string cached, int size, string? plate)
    {
        // Example: size 32 on a plate draws the glyph at round(24.32) = 24px; with no plate it
        // fills all 32.
        var dpi = plate is null ? size : (int)Math.Round(size * 0.76); // On a plate the glyph is drawn smaller.
        await using var stream = File.OpenRead(cached);
        var bitmap = await (await BitmapDecoder.CreateAsync(stream.AsRandomAccessStream())).GetPixelDataAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            new BitmapTransform { ScaledWidth = (uint)dpi, ScaledHeight = (uint)dpi, InterpolationMode = BitmapInterpolationMode.Fant },
            ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
        // The glyph arrives as premultiplied BGRA, dpi × dpi × 4 bytes.
        var isolated = bitmap.DetachPixelData();
        var pixels = new byte[size * size * 4];
        if (plate is not null)
        {
            // The hex is RRGGBB, so red goes to byte 2 of the BGRA pixel, and each channel is
            // premultiplied by the pixel's coverage.
            var color = Convert.FromHexString(plate); // the plate color, RRGGBB
            // Example: size 16 gives 3.2 and size 48 gives 9.6; corners are never rounder than 3.
            var radius = Math.Max(3.0, size / 5.0);   // rounded corners
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                {
                    var coverage = Coverage(x, y, size, radius);
                    var i = (y * size + x) * 4;
                    pixels[i] = (byte)Math.Round(color[2] * coverage);
                    pixels[i + 1] = (byte)Math.Round(color[1] * coverage);
                    pixels[i + 2] = (byte)Math.Round(color[0] * coverage);
                    pixels[i + 3] = (byte)Math.Round(255 * coverage);
                }
        }
        // Centered on the frame.
        var pad = (size - dpi) / 2;
        // Example: size 32 with a 24px glyph gives a 4px margin on every side; with no plate the
        // margin is 0.
        for (var y = 0; y < dpi; y++)
            for (var x = 0; x < dpi; x++)
            {
                var j = (y * dpi + x) * 4;
                var i = ((y + pad) * size + x + pad) * 4;
                // Source-over in premultiplied form: each channel becomes glyph + plate × (1 −
                // glyph alpha), capped at 255.
                var over = 1 - isolated[j + 3] / 255.0; // premultiplied alpha: the glyph over the plate
                for (var c = 0; c < 4; c++) pixels[i + c] = (byte)Math.Min(255, Math.Round(isolated[j + c] + pixels[i + c] * over));
            }
        // Converts back to straight alpha. Alpha 0 is skipped to avoid dividing by zero, and alpha
        // 255 needs no change; for example, 64 at alpha 128 becomes 128.
        for (var i = 0; i < pixels.Length; i += 4)
            if (pixels[i + 3] is var alpha and not (0 or 255))
                for (var c = 0; c < 3; c++) pixels[i + c] = (byte)Math.Min(255, Math.Round(pixels[i + c] * 255.0 / alpha));
        return pixels;
    }
    /// <summary>
    /// Samples a 4 × 4 grid inside the pixel and counts the points within radius of the rectangle
    /// inset by radius, giving the fraction in sixteenths. An interior pixel scores 1, while pixel
    /// (0,0) at radius 3.2 scores 0, since even its nearest sample lies about 3.29 from the corner
    /// centre.
    /// </summary>
    private static double Coverage(int x, int y, int size, double radius)
    {
        var n = 0;
        for (var sy = 0; sy < 4; sy++)
            for (var sx = 0; sx < 4; sx++)
            {
                var px = x + (sx + .5) / 4;
                var py = y + (sy + .5) / 4;
                var dx = Math.Max(0, Math.Max(radius - px, px - (size - radius)));
                var dy = Math.Max(0, Math.Max(radius - py, py - (size - radius)));
                if (dx * dx + dy * dy <= radius * radius) n++;
            }
        return n / 16.0;
    }

    /// <summary>Deletes the agent's frames and stamp, and says whether any of them was there.</summary>
    private bool Remove(string id)
    {
        _framesOnDisk.Clear();
        var changed = false;
        foreach (var path in Frames.Select(frame => Frame(id, frame)).Append(Stamp(id)))
            if (File.Exists(path)) { try { File.Delete(path); changed = true; } catch (IOException) { } }
        return changed;
    }
    /// <summary>
    /// Frames are named like "&lt;id&gt;-32.png", beside the stamp "&lt;id&gt;.source".
    /// </summary>
    private string Frame(string id, int frame) => Path.Combine(directory, $"{id}-{frame}.png");
    private string Stamp(string id) => Path.Combine(directory, $"{id}.source");
}
