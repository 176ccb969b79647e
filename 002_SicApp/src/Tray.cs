/*
 * The notification-area icon the window hides to. Its messages arrive through a subclass of the
 * main window: a left click asks for the window, a right click opens the menu to show it or quit.
 * The first time the icon is added, TrayPlacement finds its record among the notification-area
 * settings and promotes it when the user never placed it.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Sic.Core.Shell;

namespace Sic.App;

/// <summary>
/// Three statics are shared by Show, Remove and Receive: _window names the window for the Delete,
/// _procedure shows the subclass is in place, and _shown tracks whether the shell holds the icon.
/// The events are raised from inside the window's message handling.
/// </summary>
internal static class Tray
{
    /// <summary>
    /// The one Id names both the notification icon and the window subclass. The shell sends
    /// CallbackMessage to the window for mouse activity on the icon.
    /// </summary>
    private const uint Id = 1, CallbackMessage = 0x8000 + 1; // WM_APP + 1
    /// <summary>
    /// These are NIM_ADD and NIM_DELETE, and the NIF_ flags that tell the shell which
    /// NotifyIconData fields to read: the callback message, the icon and the tip.
    /// </summary>
    private const uint Add = 0, Delete = 2, MessageFlag = 1, IconFlag = 2, TipFlag = 4;
    /// <summary>
    /// The mouse codes are compared with the low word of lParam. The two command ids are non-zero
    /// because TrackPopupMenu returns 0 when the menu is dismissed.
    /// </summary>
    private const int LeftButtonUp = 0x0202, RightButtonUp = 0x0205, ShowCommand = 1, QuitCommand = 2;

    private static IntPtr _window;
    /// <summary>
    /// The field keeps the delegate alive while comctl32 holds its function pointer; if it were
    /// collected, the next window message would call freed code. Because it is set only once, a
    /// Show after Remove does not subclass the window a second time.
    /// </summary>
    private static SubclassProcedure? _procedure;
    /// <summary>
    /// This is true only while the shell has accepted the Add. It stops Show from adding twice and
    /// Remove from deleting an icon that was never added.
    /// </summary>
    private static bool _shown;

    internal static event Action? ShowRequested;
    internal static event Action? QuitRequested;

    internal static void Show(IntPtr window, string tip)
    {
        // Show can be called any number of times: a later call returns at once while the icon is
        // up. After a failed Add it tries again.
        if (_shown) return;
        if (_procedure is null)
        {
            _window = window;
            _procedure = Receive;
            SetWindowSubclass(window, _procedure, (UIntPtr)Id, UIntPtr.Zero);
        }
        // The icon is the first one in the running executable. When ProcessPath is null, an empty
        // path is passed instead.
        var data = new NotifyIconData
        {
            Size = Marshal.SizeOf<NotifyIconData>(), Window = window, Id = Id, Flags = MessageFlag | IconFlag | TipFlag,
            CallbackMessage = CallbackMessage, Icon = ExtractIconW(IntPtr.Zero, Environment.ProcessPath ?? "", 0), Tip = tip,
        };
        // Promote runs after every successful Add, not only the first. TrayPlacement.ShouldPromote
        // decides whether anything is written.
        _shown = Shell_NotifyIconW(Add, ref data);
        if (_shown) Promote();
    }

    internal static void Remove()
    {
        if (!_shown) return;
        // NIM_DELETE identifies the icon by its window and id alone. That is why _window must
        // match the window given to the Add.
        var data = new NotifyIconData { Size = Marshal.SizeOf<NotifyIconData>(), Window = _window, Id = Id };
        Shell_NotifyIconW(Delete, ref data);
        _shown = false;
    }

    private static IntPtr Receive(IntPtr window, uint message, IntPtr wParam, IntPtr lParam, UIntPtr id, UIntPtr data)
    {
        // Every other message goes on to DefSubclassProc, so the main window still handles its own
        // messages.
        if (message != CallbackMessage) return DefSubclassProc(window, message, wParam, lParam);
        // Version is left at 0, so lParam carries the mouse message itself, and only its low word
        // is read.
        switch ((int)lParam & 0xFFFF)
        {
            case LeftButtonUp: ShowRequested?.Invoke(); break;
            case RightButtonUp:
                var menu = CreatePopupMenu();
                AppendMenuW(menu, 0, ShowCommand, "Show SicTerm");
                AppendMenuW(menu, 0, QuitCommand, "Quit SicTerm");
                GetCursorPos(out var point);
                // The window is brought to the foreground first so that the menu closes when the
                // user clicks somewhere else.
                SetForegroundWindow(window);
                // With TPM_RETURNCMD, the chosen item's id comes back as the return value rather
                // than as a WM_COMMAND. A value of 0 means nothing was chosen, so neither branch
                // below runs.
                var chosen = TrackPopupMenu(menu, 0x0100 /* TPM_RETURNCMD */, point.X, point.Y, 0, window, IntPtr.Zero);
                // A new menu is built and destroyed on each right click, so no menu handle
                // outlives the click.
                DestroyMenu(menu);
                if (chosen == ShowCommand) ShowRequested?.Invoke();
                else if (chosen == QuitCommand) QuitRequested?.Invoke();
                break;
        }
        return IntPtr.Zero;
    }

    /// <summary>Shows the icon beside the clock rather than in the overflow, unless the user placed it.</summary>
    private static void Promote()
    {
        try
        {
            using var settings = Registry.CurrentUser.OpenSubKey(TrayPlacement.SettingsKey);
            if (settings is null || Environment.ProcessPath is not { } executable) return;
            // Each subkey becomes one Entry. The key?. guards cover a subkey that disappears
            // between listing and opening. IconGuid is passed only as present or absent.
            var entries = settings.GetSubKeyNames().Select(name =>
            {
                using var key = settings.OpenSubKey(name);
                return new TrayPlacement.Entry(name, key?.GetValue("ExecutablePath") as string, key?.GetValue("UID") as int?,
                    key?.GetValue("IconGuid") is not null, key?.GetValue("IsPromoted") as int?);
            }).ToList();
            if (TrayPlacement.Find(entries, executable, Id, KnownFolder) is not { } entry || !TrayPlacement.ShouldPromote(entry)) return;
            using var ours = Registry.CurrentUser.OpenSubKey(TrayPlacement.SettingsKey + "\\" + entry.Name, writable: true);
            // The mark is written as DWORD 1, and only into the entry that TrayPlacement matched
            // to this executable and Id.
            ours?.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Diagnostics.Log("tray placement: " + error.Message);
        }
    }

    private static string? KnownFolder(Guid id)
    {
        // A non-zero HRESULT yields null. On success, the shell-allocated string is freed with
        // FreeCoTaskMem even if the copy throws.
        if (SHGetKnownFolderPath(id, 0, IntPtr.Zero, out var path) != 0) return null;
        try { return Marshal.PtrToStringUni(path); }
        finally { Marshal.FreeCoTaskMem(path); }
    }

    private delegate IntPtr SubclassProcedure(IntPtr window, uint message, IntPtr wParam, IntPtr lParam, UIntPtr id, UIntPtr data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int Size;
        public IntPtr Window;
        public uint Id, Flags, CallbackMessage;
        public IntPtr Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
        public uint State, StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
        public uint Version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
        public uint InfoFlags;
        public Guid Item;
        public IntPtr BalloonIcon;
    }

    /// <summary>
    /// This matches the Win32 POINT; GetCursorPos fills it in screen coordinates, which
    /// TrackPopupMenu expects.
    /// </summary>
    private struct Point { public int X, Y; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIconW(uint message, ref NotifyIconData data);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr ExtractIconW(IntPtr instance, string file, uint index);
    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);
    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(IntPtr window, SubclassProcedure procedure, UIntPtr id, UIntPtr data);
    [DllImport("comctl32.dll")]
    private static extern IntPtr DefSubclassProc(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")]
    private static extern IntPtr CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenuW(IntPtr menu, uint flags, int id, string text);
    [DllImport("user32.dll")]
    private static extern int TrackPopupMenu(IntPtr menu, uint flags, int x, int y, int reserved, IntPtr window, IntPtr rect);
    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(IntPtr menu);
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);
}
