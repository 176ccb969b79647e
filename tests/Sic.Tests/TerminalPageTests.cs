/*
 * Checks the output path for terminal pictures. KittyGraphicsSplitter removes kitty graphics APC
 * sequences from the output bytes and collects them as commands, even when a sequence spans two
 * reads. KittyImagePoster turns each command into a JSON message for the page. The last test
 * covers TerminalOptions range checks and how PathPaste quotes a dropped path.
 */
using System.Text;
using System.Text.Json;
using Sic.Core.Terminals;

namespace Sic.Tests;

/// <summary>What the output pump sends the terminal page: text without the picture sequences, and
/// the pictures as the page's kitty messages.</summary>
public class TerminalPageTests
{
    private static string Type(string? message) => JsonDocument.Parse(message!).RootElement.GetProperty("type").GetString()!;

    [Fact]
    public void PictureSplitAcrossReadsBecomesOneImageThenAgainThenDelete()
    {
        var splitter = new KittyGraphicsSplitter();
        var poster = new KittyImagePoster();
        var commands = new List<KittyGraphicsCommand>();
        var picture = "\u001b_Ga=T,f=100,i=7,c=2,r=1;iVBORw0KGgo=\u001b\\";
        // The picture is cut nine characters in, inside its control data, so the splitter has to
        // hold the partial sequence between the two calls.
        var text = Encoding.ASCII.GetString(splitter.Split(Encoding.ASCII.GetBytes("left " + picture[..9]), commands))
            + Encoding.ASCII.GetString(splitter.Split(Encoding.ASCII.GetBytes(picture[9..] + " right"), commands));

        // The spaces on both sides of the picture remain.
        Assert.Equal("left  right", text);
        var command = Assert.Single(commands);
        var first = JsonDocument.Parse(poster.ToPageMessage(command)!).RootElement;
        Assert.Equal("kitty-image", first.GetProperty("type").GetString());
        Assert.Equal(7, first.GetProperty("id").GetInt32());
        Assert.Equal("iVBORw0KGgo=", first.GetProperty("data").GetString());

        // Posting the same command again gives kitty-again instead of the data. Resend with the
        // first message's key gives the full image again.
        Assert.Equal("kitty-again", Type(poster.ToPageMessage(command)));
        Assert.Equal("kitty-image", Type(poster.Resend(first.GetProperty("key").GetInt64())));

        commands.Clear();
        // a=d,d=i deletes image 7, after which its key can no longer be resent.
        splitter.Split(Encoding.ASCII.GetBytes("\u001b_Ga=d,d=i,i=7\u001b\\"), commands);
        Assert.Equal("kitty-delete", Type(poster.ToPageMessage(Assert.Single(commands))));
        Assert.Null(poster.Resend(first.GetProperty("key").GetInt64()));
    }

    [Fact]
    public void PlainApcStringsAndTextPassUnchanged()
    {
        var splitter = new KittyGraphicsSplitter();
        var commands = new List<KittyGraphicsCommand>();
        // An APC string starting with X, not G, passes through untouched.
        var output = "a\u001b_Xother\u001b\\b";
        Assert.Equal(output, Encoding.ASCII.GetString(splitter.Split(Encoding.ASCII.GetBytes(output), commands)));
        Assert.Empty(commands);
    }

    [Fact]
    public void ThePageGetsItsOptionsInRangeAndADroppedPathQuoted()
    {
        // Cursor styles are trimmed and lower-cased, and "beam" maps to bar.
        Assert.Equal(("block", "bar"), (TerminalOptions.NormalizeCursorStyle(" Block "), TerminalOptions.NormalizeCursorStyle("beam")));
        Assert.Equal((0, TerminalOptions.MaxScrollback), (TerminalOptions.ClampScrollback(-5), TerminalOptions.ClampScrollback(int.MaxValue)));

        var path = Path.Combine(Path.GetTempPath(), "a b");
        // A quoted path with a trailing newline, accepted by the predicate, comes back in
        // PathPaste.Quote form.
        Assert.Equal(PathPaste.Quote(path), PathPaste.FromText("\"" + path + "\"\n", _ => true));
        Assert.Equal("sic-drop", PathPaste.FromText("sic-drop", _ => true));
        // When the predicate answers false, the text comes back unchanged.
        Assert.Equal(path, PathPaste.FromText(path, _ => false));
    }
}
