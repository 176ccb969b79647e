/*
 * One Kitty graphics command lifted out of the output: its control keys and its base64 payload.
 * a=T transmits and shows an image, a=d deletes (by i= when d is i or I, else every image); other
 * actions have no effect on the page's image table.
 */
using System.Globalization;

namespace Sic.Core.Terminals;

public sealed class KittyGraphicsCommand(System.Collections.Generic.IReadOnlyDictionary<char, string> keys, byte[] payload)
{
    public System.Collections.Generic.IReadOnlyDictionary<char, string> Keys { get; } = keys;

    /// <summary>The base64 payload, as its ASCII bytes.</summary>
    public byte[] PayloadArray { get; } = payload;

    internal KittyPageAction PageAction => Key('a') switch
    {
        "T" => KittyPageAction.Image,
        "d" => KittyPageAction.Delete,
        _ => KittyPageAction.None,
    };

    public uint ImageId => uint.TryParse(Key('i'), NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : 0;

    public int Columns => Number('c');

    public int Rows => Number('r');

    /// <summary>The payload's format: 100 a PNG, 24 RGB or 32 RGBA pixels (the default).</summary>
    public int Format => Number('f') is 24 or 100 ? Number('f') : 32;

    /// <summary>The picture's size in pixels, as raw pixels need it; 0 when not given.</summary>
    public int PixelWidth => Number('s');

    public int PixelHeight => Number('v');

    /// <summary>The id a delete names; 0, every image, for a delete that is not by id.</summary>
    public uint DeletedId => Key('d') is "i" or "I" ? ImageId : 0;

    private string? Key(char key) => Keys.TryGetValue(key, out var value) ? value : null;

    private int Number(char key) => int.TryParse(Key(key), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) ? value : 0;
}

/// <summary>The JSON messages the terminal page takes for images.</summary>
internal static class KittyPageMessages
{
    public static string Image(uint id, int columns, int rows, byte[] payload, long key, bool resend, int format, int width, int height) =>
        System.Text.Json.JsonSerializer.Serialize(new
        {
            type = "kitty-image", id, columns, rows, key, resend, format, width, height,
            data = System.Text.Encoding.ASCII.GetString(payload),
        });

    public static string Again(uint id, long key) =>
        System.Text.Json.JsonSerializer.Serialize(new { type = "kitty-again", id, key });

    public static string Delete(uint id) =>
        System.Text.Json.JsonSerializer.Serialize(new { type = "kitty-delete", id });
}
