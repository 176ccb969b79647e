/*
 * Turns BGRA icon frames supplied at runtime into the bytes of a 32-bit DLL with no code whose one
 * section holds icon resources, and names the result by a hash of those bytes. Build checks the
 * groups, converts each frame with Dib and writes one group index per group. ResourceSection lays
 * out the three-level resource tree over both lists, and Image wraps that tree in PE headers.
 * Frame ids are numbered 1, 2, 3… in the order groups and sizes are visited, and each group index
 * points at those numbers.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Sic.Core.Shell;

/// <summary>One logical icon and its frames, built from the pictures on disk.</summary>
public sealed record IconGroup(int Id, IReadOnlyList<IconImage> Images);

/// <summary>
/// Packs icons made at runtime into a small resource-only DLL, loadable as index
/// <c>-(Id)</c> next to a Windows setup program's own icons.
/// </summary>
public static class IconLibrary
{
    /// <summary>
    /// Headers take the first 0x200 bytes of the file, so the section starts there on disk and at
    /// RVA 0x1000 in memory; every RVA written into the tree adds SectionRva.
    /// </summary>
    const int FileAlignment = 0x200, SectionAlignment = 0x1000, SectionRva = 0x1000;
    const int RtIcon = 3, RtGroupIcon = 14;

    /// <summary>The name the library is written under: a hash of its bytes, so new art gets a new file.</summary>
    public static string FileName(byte[] library) =>
        "menu-icons-" + Convert.ToHexString(SHA256.HashData(library)[..6]).ToLowerInvariant() + ".dll";

    public static byte[] Build(IReadOnlyList<IconGroup> groups)
    {
        if (groups.Count == 0)
            throw new ArgumentException("A library needs at least one icon.", nameof(groups));
        if (groups.Select(group => group.Id).Distinct().Count() != groups.Count
            || groups.Any(group => group.Id is < 1 or > 0xFFFF || group.Images.Count == 0))
            throw new ArgumentException("Each icon needs its own id from 1 to 65535 and at least one frame.", nameof(groups));

        var icons = new List<(int RtId, byte[] Data)>();
        var nameTable = new List<(int Id, byte[] Data)>();
        // Groups go in ascending id order because resource directories list id entries sorted
        // ascending. The same order holds for RT_ICON (3) before RT_GROUP_ICON (14), and for frame
        // ids, which are handed out ascending.
        foreach (var group in groups.OrderBy(group => group.Id))
        {
            var images = group.Images.OrderBy(image => image.Size).ToList();
            if (images.Select(image => image.Size).Distinct().Count() != images.Count)
                throw new ArgumentException("A group has two frames of one size.", nameof(groups));

            // The group index is a 6-byte header (reserved 0, type 1 for icons, frame count)
            // followed by one 14-byte entry per frame.
            var index = new byte[6 + 14 * images.Count];
            BinaryPrimitives.WriteUInt16LittleEndian(index.AsSpan(2), 1);
            BinaryPrimitives.WriteUInt16LittleEndian(index.AsSpan(4), (ushort)images.Count);
            for (var position = 0; position < images.Count; position++)
            {
                var data = Dib(images[position]);
                // Frame ids run across all groups: with groups of 2 and 3 frames, the second
                // group's frames get ids 3, 4 and 5.
                icons.Add((icons.Count + 1, data));
                var e = index.AsSpan(6 + 14 * position);
                e[0] = e[1] = (byte)(images[position].Size == 256 ? 0 : images[position].Size);
                BinaryPrimitives.WriteUInt16LittleEndian(e[4..], 1);
                BinaryPrimitives.WriteUInt16LittleEndian(e[6..], 32);
                BinaryPrimitives.WriteUInt32LittleEndian(e[8..], (uint)data.Length);
                BinaryPrimitives.WriteUInt16LittleEndian(e[12..], (ushort)icons.Count);
            }
            nameTable.Add((group.Id, index));
        }

        return Image(ResourceSection([(RtIcon, icons), (RtGroupIcon, nameTable)]));
    }

    /// <summary>A frame as a DIB: BGRA pixels bottom-up, the AND mask left empty because alpha is used.</summary>
    static byte[] Dib(IconImage image)
    {
        var size = image.Size;
        if (size is < 1 or > 256 || image.Bgra.Length != size * size * 4)
            throw new ArgumentException("A frame's pixels do not fit its size.", nameof(image));
        // Mask rows hold 1 bit per pixel, padded to 4 bytes. A 48-pixel frame needs (48+31)/32*4 =
        // 8 bytes per row, 384 in all, for 40 + 9216 + 384 = 9640 bytes.
        var mask = (size + 31) / 32 * 4;
        var dib = new byte[40 + size * size * 4 + mask * size];
        var header = dib.AsSpan();
        BinaryPrimitives.WriteInt32LittleEndian(header, 40);
        BinaryPrimitives.WriteInt32LittleEndian(header[4..], size);
        // Icon DIBs declare twice the height to cover the colour rows plus the AND mask rows.
        BinaryPrimitives.WriteInt32LittleEndian(header[8..], size * 2);
        BinaryPrimitives.WriteUInt16LittleEndian(header[12..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(header[14..], 32);
        BinaryPrimitives.WriteInt32LittleEndian(header[20..], size * size * 4);
        // Source rows are top-down, so source row 0 becomes the last DIB row, because DIBs are
        // stored bottom-up.
        for (var row = 0; row < size; row++)
            image.Bgra.AsSpan(row * size * 4, size * 4).CopyTo(dib.AsSpan(40 + (size - 1 - row) * size * 4));
        return dib;
    }

    /// <summary>The three-level resource directory: icon type → name id → data, offsets relative to itself.</summary>
    static byte[] ResourceSection(IReadOnlyList<(int TypeId, List<(int Id, byte[] Data)> Entries)> types)
    {
        // The layout puts the root directory first, then one id directory per type, one
        // single-entry language directory per resource, one 16-byte data entry per resource, and
        // last the payloads padded to 4 bytes. With one group of two frames the offsets are 32,
        // 88, 160 and 208.
        var icons = types.SelectMany(type => type.Entries).ToList();
        var typed = GroupIconHeaderSize(types.Count);
        var named = typed + types.Sum(type => GroupIconHeaderSize(type.Entries.Count));
        var described = named + icons.Count * GroupIconHeaderSize(1);
        var leaves = described + icons.Count * 16;
        var size = leaves + icons.Sum(icon => Align(icon.Data.Length, 4));
        var section = new byte[size];

        // Only the id-entry count at offset 14 is set; the rest of the 16-byte header stays zero.
        void WriteDirectory(int at, int entries) =>
            BinaryPrimitives.WriteUInt16LittleEndian(section.AsSpan(at + 14), (ushort)entries);
        // An entry is an id plus an offset within the section; the high bit marks that offset as
        // another directory rather than a data entry.
        void WriteEntry(int table, int index, int identifier, int target, bool subdirectory)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(section.AsSpan(table + 16 + 8 * index), (uint)identifier);
            BinaryPrimitives.WriteUInt32LittleEndian(section.AsSpan(table + 20 + 8 * index),
                (uint)(target | (subdirectory ? unchecked((int)0x8000_0000) : 0)));
        }

        var span = section.AsSpan();
        WriteDirectory(0, types.Count);
        var nameAt = typed;
        var leafAt = 0;
        var payloadAt = leaves;
        for (var type = 0; type < types.Count; type++)
        {
            var (typeId, entries) = types[type];
            WriteEntry(0, type, typeId, nameAt, true);
            WriteDirectory(nameAt, entries.Count);
            for (var position = 0; position < entries.Count; position++)
            {
                var leaf = named + leafAt * GroupIconHeaderSize(1);
                var data = described + leafAt * 16;
                WriteEntry(nameAt, position, entries[position].Id, leaf, true);
                WriteDirectory(leaf, 1);
                WriteEntry(leaf, 0, 0, data, false);
                // A data entry holds the payload's RVA rather than a section offset, so SectionRva
                // is added; the size written is the unpadded length.
                BinaryPrimitives.WriteUInt32LittleEndian(span[data..], (uint)(SectionRva + payloadAt));
                BinaryPrimitives.WriteUInt32LittleEndian(span[(data + 4)..], (uint)entries[position].Data.Length);
                entries[position].Data.CopyTo(span[payloadAt..]);
                payloadAt += Align(entries[position].Data.Length, 4);
                leafAt++;
            }
            nameAt += GroupIconHeaderSize(entries.Count);
        }
        return section;
    }

    /// <summary>Wraps the resource section in a minimal 32-bit PE image that holds no code.</summary>
    static byte[] Image(byte[] resources)
    {
        // raw is the section padded to 0x200, so 1000 bytes become 1024 on disk, giving a
        // 1536-byte file.
        var raw = Align(resources.Length, FileAlignment);
        var file = new byte[FileAlignment + raw];
        var image = file.AsSpan();

        image[0] = (byte)'M'; image[1] = (byte)'Z';
        BinaryPrimitives.WriteInt32LittleEndian(image[0x3C..], 0x40);
        "PE\0\0"u8.CopyTo(image[0x40..]);
        var coff = image[0x44..];
        // The COFF header names an i386 machine and one section, gives a 224-byte PE32 optional
        // header, and sets the executable, 32-bit and DLL flags (0x2 | 0x100 | 0x2000).
        BinaryPrimitives.WriteUInt16LittleEndian(coff, 0x14C);
        BinaryPrimitives.WriteUInt16LittleEndian(coff[2..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(coff[16..], 0xE0);
        BinaryPrimitives.WriteUInt16LittleEndian(coff[18..], 0x2102);

        var optional = image[0x58..];
        BinaryPrimitives.WriteUInt16LittleEndian(optional, 0x10B);
        optional[2] = 14;
        BinaryPrimitives.WriteInt32LittleEndian(optional[8..], raw);
        BinaryPrimitives.WriteInt32LittleEndian(optional[0x18..], SectionRva);
        BinaryPrimitives.WriteInt32LittleEndian(optional[0x1C..], 0x1000_0000);
        BinaryPrimitives.WriteInt32LittleEndian(optional[0x20..], SectionAlignment);
        BinaryPrimitives.WriteInt32LittleEndian(optional[0x24..], FileAlignment);
        BinaryPrimitives.WriteUInt16LittleEndian(optional[0x28..], 6);
        BinaryPrimitives.WriteUInt16LittleEndian(optional[0x30..], 6);
        BinaryPrimitives.WriteInt32LittleEndian(optional[0x38..], SectionRva + Align(resources.Length, SectionAlignment));
        BinaryPrimitives.WriteInt32LittleEndian(optional[0x3C..], FileAlignment);
        BinaryPrimitives.WriteUInt16LittleEndian(optional[0x44..], 2);
        BinaryPrimitives.WriteUInt16LittleEndian(optional[0x46..], 0x500);
        BinaryPrimitives.WriteInt32LittleEndian(optional[0x48..], 0x100000);
        BinaryPrimitives.WriteInt32LittleEndian(optional[0x4C..], SectionAlignment);
        BinaryPrimitives.WriteInt32LittleEndian(optional[0x50..], 0x100000);
        BinaryPrimitives.WriteInt32LittleEndian(optional[0x54..], SectionAlignment);
        // Of the sixteen data directories, only the resource entry is filled (index 2, at 0x70).
        BinaryPrimitives.WriteInt32LittleEndian(optional[0x5C..], 16);
        BinaryPrimitives.WriteInt32LittleEndian(optional[0x70..], SectionRva);
        BinaryPrimitives.WriteInt32LittleEndian(optional[0x74..], resources.Length);

        var section = image[0x138..];
        ".rsrc\0\0\0"u8.CopyTo(section);
        BinaryPrimitives.WriteInt32LittleEndian(section[8..], resources.Length);
        BinaryPrimitives.WriteInt32LittleEndian(section[12..], SectionRva);
        BinaryPrimitives.WriteInt32LittleEndian(section[16..], raw);
        BinaryPrimitives.WriteInt32LittleEndian(section[20..], FileAlignment);
        BinaryPrimitives.WriteUInt32LittleEndian(section[36..], 0x4000_0040);
        resources.CopyTo(image[FileAlignment..]);
        return file;
    }

    /// <summary>
    /// Rounds up to a multiple: Align(1000, 0x200) is 1024, and exact multiples stay as they are.
    /// </summary>
    static int Align(int value, int alignment) => (value + alignment - 1) / alignment * alignment;
    /// <summary>
    /// Gives the bytes of one resource directory: a 16-byte header plus 8 bytes per entry, so a
    /// one-entry language directory takes 24.
    /// </summary>
    internal static int GroupIconHeaderSize(int entries) => 16 + 8 * entries;
}
