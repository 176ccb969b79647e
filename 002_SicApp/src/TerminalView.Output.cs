/*
 * The output pump: reads the pseudo console's bytes, takes the Kitty graphics commands out of them
 * while images are on, and posts the rest to the page in batches of at most OutputBatchLimit
 * bytes. When the output ends it waits for the process and raises Exited with its code.
 */
using Sic.Core.Terminals;

namespace Sic.App;

internal sealed partial class TerminalView
{
    private readonly KittyGraphicsSplitter _splitter = new();

    private async Task PumpOutputAsync(ConPtySession session)
    {
        var buffer = new byte[OutputBatchLimit];
        var commands = new List<KittyGraphicsCommand>();
        try
        {
            int read;
            while ((read = await session.Output.ReadAsync(buffer).ConfigureAwait(false)) > 0)
            {
                var text = _petImages ? _splitter.Split(buffer[..read], commands) : buffer.AsMemory(0, read).ToArray();
                var messages = new List<string>();
                if (text.Length > 0) messages.Add(OutputMessage(text));
                foreach (var command in commands)
                    if (_images.ToPageMessage(command) is { } message) messages.Add(message);
                commands.Clear();
                if (messages.Count > 0)
                    await DispatchAsync(() => messages.ForEach(_webView.CoreWebView2.PostWebMessageAsJson)).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
            // The pipe breaks when the console closes; that is the end of the output.
        }
        var code = await session.Completion.ConfigureAwait(false);
        if (!_disposed)
        {
            try { await DispatchAsync(() => Exited?.Invoke(code)).ConfigureAwait(false); }
            catch (ObjectDisposedException) { }
        }
    }
}
