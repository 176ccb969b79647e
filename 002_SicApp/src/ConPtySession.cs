/*
 * A Windows pseudo console with one process attached. Start creates the console at the request's
 * size over two anonymous pipes, starts the process with the console as its attribute, and hands
 * back the session: Output is the console's byte stream, WriteInputAsync feeds its input, Resize
 * changes its size, Completion ends with the exit code, and DisposeAsync closes the console, which
 * ends the process's console and then the output stream.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Sic.Core.Terminals;

namespace Sic.App;

internal sealed class ConPtySession : IAsyncDisposable
{
    private const uint ExtendedStartupInfoPresent = 0x00080000, CreateUnicodeEnvironment = 0x00000400;
    private static readonly IntPtr PseudoConsoleAttribute = 0x00020016;

    private readonly IntPtr _console;
    private readonly FileStream _input;
    private readonly SafeProcessHandle _process;
    private int _closed;

    private ConPtySession(IntPtr console, FileStream input, FileStream output, SafeProcessHandle process, int processId)
    {
        _console = console;
        _input = input;
        Output = output;
        _process = process;
        ProcessId = processId;
        Completion = Task.Run(() =>
        {
            WaitForSingleObject(_process, uint.MaxValue);
            return GetExitCodeProcess(_process, out var code) ? (int)code : -1;
        });
    }

    /// <summary>The system's own pseudo console, as the renderer is told.</summary>
    internal string Host => "conpty";
    internal int ProcessId { get; }
    internal Stream Output { get; }
    internal Task<int> Completion { get; }

    internal static ConPtySession Start(TerminalLaunchRequest request)
    {
        if (!CreatePipe(out var inputRead, out var inputWrite, IntPtr.Zero, 0) ||
            !CreatePipe(out var outputRead, out var outputWrite, IntPtr.Zero, 0))
            throw new Win32Exception();
        var size = new Coord { X = (short)Math.Max(1, request.Columns), Y = (short)Math.Max(1, request.Rows) };
        var result = CreatePseudoConsole(size, inputRead, outputWrite, 0, out var console);
        // The console holds its own copies of its ends of the pipes.
        inputRead.Dispose();
        outputWrite.Dispose();
        if (result != 0) throw Marshal.GetExceptionForHR(result)!;

        var attributes = IntPtr.Zero;
        try
        {
            var length = IntPtr.Zero;
            InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref length);
            attributes = Marshal.AllocHGlobal(length);
            if (!InitializeProcThreadAttributeList(attributes, 1, 0, ref length) ||
                !UpdateProcThreadAttribute(attributes, 0, PseudoConsoleAttribute, console, IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
                throw new Win32Exception();
            var startup = new StartupInfoEx { AttributeList = attributes };
            startup.StartupInfo.Size = Marshal.SizeOf<StartupInfoEx>();
            var commandLine = new StringBuilder(Quote(request.FileName));
            foreach (var argument in request.Arguments) commandLine.Append(' ').Append(Quote(argument));
            if (!CreateProcessW(null, commandLine, IntPtr.Zero, IntPtr.Zero, false, ExtendedStartupInfoPresent | CreateUnicodeEnvironment,
                    EnvironmentBlock(request.Environment), request.WorkingDirectory, ref startup, out var info))
                throw new Win32Exception();
            CloseHandle(info.Thread);
            return new ConPtySession(console, new FileStream(inputWrite, FileAccess.Write, 1), new FileStream(outputRead, FileAccess.Read, 1),
                new SafeProcessHandle(info.Process, true), info.ProcessId);
        }
        catch
        {
            ClosePseudoConsole(console);
            inputWrite.Dispose();
            outputRead.Dispose();
            throw;
        }
        finally
        {
            if (attributes != IntPtr.Zero)
            {
                DeleteProcThreadAttributeList(attributes);
                Marshal.FreeHGlobal(attributes);
            }
        }
    }

    internal async Task WriteInputAsync(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        await _input.WriteAsync(bytes);
        await _input.FlushAsync();
    }

    internal void Resize(int columns, int rows)
    {
        if (Volatile.Read(ref _closed) == 0)
            ResizePseudoConsole(_console, new Coord { X = (short)columns, Y = (short)rows });
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        // Closing the console ends its process's console and then the output pipe; it can block
        // until the output is drained, so it runs off the caller's thread.
        await Task.Run(() => ClosePseudoConsole(_console));
        await _input.DisposeAsync();
        _process.Dispose();
    }

    /// <summary>One command-line argument, quoted by the rules the C runtime parses back.</summary>
    private static string Quote(string argument)
    {
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '"']) < 0) return argument;
        var quoted = new StringBuilder("\"");
        var slashes = 0;
        foreach (var character in argument)
        {
            if (character == '\\') { slashes++; continue; }
            quoted.Append('\\', character == '"' ? slashes * 2 + 1 : slashes).Append(character);
            slashes = 0;
        }
        return quoted.Append('\\', slashes * 2).Append('"').ToString();
    }

    /// <summary>This process's variables with the request's laid over them, a null value removing one.</summary>
    private static string? EnvironmentBlock(IReadOnlyDictionary<string, string>? overrides)
    {
        if (overrides is null) return null;
        var variables = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
            variables[(string)entry.Key] = (string?)entry.Value ?? "";
        foreach (var (name, value) in overrides)
            if (value is null) variables.Remove(name); else variables[name] = value;
        return string.Concat(variables.Select(pair => pair.Key + "=" + pair.Value + "\0")) + "\0";
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Coord { public short X, Y; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public string? Reserved, Desktop, Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public IntPtr Reserved2Pointer, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfoEx { public StartupInfo StartupInfo; public IntPtr AttributeList; }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation { public IntPtr Process, Thread; public int ProcessId, ThreadId; }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, IntPtr attributes, int size);

    [DllImport("kernel32.dll")]
    private static extern int CreatePseudoConsole(Coord size, SafeFileHandle input, SafeFileHandle output, uint flags, out IntPtr console);

    [DllImport("kernel32.dll")]
    private static extern int ResizePseudoConsole(IntPtr console, Coord size);

    [DllImport("kernel32.dll")]
    private static extern void ClosePseudoConsole(IntPtr console);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value, IntPtr size, IntPtr previous, IntPtr returnSize);

    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(IntPtr list);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessW(string? application, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes,
        bool inherit, uint flags, string? environment, string? directory, ref StartupInfoEx startup, out ProcessInformation information);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);

    [DllImport("kernel32.dll")]
    private static extern bool GetExitCodeProcess(SafeProcessHandle handle, out uint code);
}
