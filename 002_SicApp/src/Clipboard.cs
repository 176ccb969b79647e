/*
 * The system clipboard for the panes. ClipboardWrite puts text on it and keeps it there after the
 * app exits, retrying while another program holds the clipboard (ClipboardRetry). Win32Clipboard
 * reads what is there to paste: the copied files' paths, or else the text.
 */
using Sic.Core.Shell;
using Windows.ApplicationModel.DataTransfer;

namespace Sic.App;

internal static class ClipboardWrite
{
    internal static void SetText(string text)
    {
        var package = new DataPackage();
        package.SetText(text);
        ClipboardRetry.Run(() =>
        {
            Clipboard.SetContent(package);
            Clipboard.Flush();
        });
    }
}

internal static class Win32Clipboard
{
    internal sealed record Content(IReadOnlyList<string> Files, string? Text);

    internal static async Task<Content> ReadAsync()
    {
        var view = Clipboard.GetContent();
        if (view.Contains(StandardDataFormats.StorageItems))
        {
            var files = (await view.GetStorageItemsAsync()).Select(item => item.Path).Where(path => path.Length > 0).ToList();
            if (files.Count > 0) return new(files, null);
        }
        return new([], view.Contains(StandardDataFormats.Text) ? await view.GetTextAsync() : null);
    }
}
