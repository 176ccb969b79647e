/*
 * One running SIC per data folder. The first start holds a named mutex for the folder and a
 * hidden message window named after it. A later start finds that window and hands it its
 * OpenRequest by WM_COPYDATA (OpenRequest.Encode, under OpenRequest.CopyDataId; an empty text when
 * it only wants the window shown), then exits. --quit posts WM_CLOSE to the same window. The
 * holder raises Opened or QuitRequested on its UI thread, where the window handles them.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Sic.Core.Shell;

namespace Sic.App;

internal static class SingleInstance
{
    private const uint CopyData = 0x004A, Close = 0x0010;
    private const string ClassName = "SicTerm.SingleInstance";
    private static readonly IntPtr MessageParent = new(-3);

    private static Mutex? _mutex;
    private static WindowProcedure? _procedure;

    /// <summary>A second start's request, or null when it only asked for the window.</summary>
    internal static event Action<OpenRequest?>? Opened;
    internal static event Action? QuitRequested;

    /// <summary>True when this process now owns the data folder; false after handing
    /// <paramref name="request"/> to the process that does.</summary>
    internal static bool TryAcquire(string dataDirectory, OpenRequest? request)
    {
        var name = Name(dataDirectory);
        var mutex = new Mutex(true, @"Local\" + name, out var created);
        if (!created)
        {
            mutex.Dispose();
            if (Find(name) is { } holder)
            {
                AllowSetForegroundWindow(-1);
                Send(holder, request?.Encode() ?? "");
            }
            return false;
        }
        _mutex = mutex;
        _procedure = Receive;
        var type = new WindowClass { Size = Marshal.SizeOf<WindowClass>(), Procedure = _procedure, Instance = GetModuleHandleW(null), ClassName = ClassName };
        RegisterClassExW(ref type);
        CreateWindowExW(0, ClassName, name, 0, 0, 0, 0, 0, MessageParent, IntPtr.Zero, type.Instance, IntPtr.Zero);
        return true;
    }

    internal static void RequestQuit(string dataDirectory)
    {
        if (Find(Name(dataDirectory)) is { } holder) PostMessageW(holder, Close, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>The holder's window, waiting a little for one that is still starting.</summary>
    private static IntPtr? Find(string name)
    {
        for (var attempt = 0; attempt < 50; attempt++)
        {
            var window = FindWindowExW(MessageParent, IntPtr.Zero, ClassName, name);
            if (window != IntPtr.Zero) return window;
            Thread.Sleep(100);
        }
        return null;
    }

    private static void Send(IntPtr window, string text)
    {
        var bytes = Encoding.Unicode.GetBytes(text);
        var buffer = Marshal.AllocHGlobal(Math.Max(bytes.Length, 1));
        try
        {
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
            var data = new CopyDataStruct { Id = OpenRequest.CopyDataId, Size = bytes.Length, Data = buffer };
            SendMessageW(window, CopyData, IntPtr.Zero, ref data);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private static IntPtr Receive(IntPtr window, uint message, IntPtr wParam, IntPtr lParam)
    {
        switch (message)
        {
            case CopyData:
                var data = Marshal.PtrToStructure<CopyDataStruct>(lParam);
                if (data.Id != OpenRequest.CopyDataId) return IntPtr.Zero;
                Opened?.Invoke(OpenRequest.Decode(data.Size > 0 ? Marshal.PtrToStringUni(data.Data, data.Size / 2) : null));
                return new IntPtr(1);
            case Close:
                // The window stays for as long as the app runs; the app decides how to close.
                QuitRequested?.Invoke();
                return IntPtr.Zero;
        }
        return DefWindowProcW(window, message, wParam, lParam);
    }

    /// <summary>A name per data folder, the same for every spelling of its path.</summary>
    private static string Name(string dataDirectory) => "SicTerm-" + Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(Path.GetFullPath(dataDirectory).TrimEnd('\\', '/').ToUpperInvariant())))[..16];

    private delegate IntPtr WindowProcedure(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct CopyDataStruct { public IntPtr Id; public int Size; public IntPtr Data; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClass
    {
        public int Size, Style;
        public WindowProcedure Procedure;
        public int ClassExtra, WindowExtra;
        public IntPtr Instance, Icon, Cursor, Background;
        public string? MenuName, ClassName;
        public IntPtr SmallIcon;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassExW(ref WindowClass type);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowExW(int exStyle, string className, string name, int style, int x, int y, int width, int height,
        IntPtr parent, IntPtr menu, IntPtr instance, IntPtr parameter);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowExW(IntPtr parent, IntPtr after, string className, string name);

    [DllImport("user32.dll")]
    private static extern IntPtr DefWindowProcW(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessageW(IntPtr window, uint message, IntPtr wParam, ref CopyDataStruct data);

    [DllImport("user32.dll")]
    private static extern bool PostMessageW(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandleW(string? module);
}
