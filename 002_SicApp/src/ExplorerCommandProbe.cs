/*
 * Builds the shell extension's File Explorer command in-process and reports what it shows for a
 * menu key, without registering it. Read sets the key variable, loads the DLL, gets a class
 * factory from its export, creates the command, and hands it to Describe, which reads title, icon,
 * flags, state and one level of sub-commands into Command records. The COM objects are released
 * before the library is unloaded and the variable is restored. PackageSignedBy separately checks
 * the identity package's signer subject.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Sic.App;

// Test seam for the File Explorer command.
//
// Loads the shell DLL, calls its DllGetClassObject export directly, asks the factory for an
// IExplorerCommand, and reports its title, icon, flags, state, and sub-commands. This exists
// to test the command object without registering it as an Explorer command.
//
// The probe overrides the environment variable the shell object reads at activation, so
// the expected membership of each container is known rather than inferred.
internal static class ExplorerCommandProbe
{
    /// <summary>
    /// Process-wide, so overlapping Read calls would see each other's key.
    /// </summary>
    internal const string KeyVariable = "SIC_EXPLORER_MENU_KEY";

    /// <summary>
    /// HasSubCommands and SeparatorAfter are bits of Command.Flags, while Hidden and Enabled are
    /// values of Command.State.
    /// </summary>
    internal const uint HasSubCommands = 0x00000001;
    internal const uint SeparatorAfter = 0x00000040;
    internal const uint Hidden = 0x00000002;
    /// <summary>
    /// Being zero, Enabled can only be tested by equality, not by masking.
    /// </summary>
    internal const uint Enabled = 0x00000000;         // ECS_ENABLED

    // Registration id for the shell object.
    internal static readonly Guid CommandClass = new("4D6B3C9A-2F1E-4A8B-B7C5-0E9D1A2B3C4D");

    /// <summary>
    /// Icon is null when GetIcon fails, and SubCommands is empty for every child, since only the
    /// top command is enumerated.
    /// </summary>
    internal sealed record Command(string Title, string Icon, uint Flags, uint State,
        IReadOnlyList<Command> SubCommands);

    internal static Command Read(string dllPath, string menuKey)
    {
        // The previous value is restored in finally; a null previous removes the variable again.
        var previous = Environment.GetEnvironmentVariable(KeyVariable);
        Environment.SetEnvironmentVariable(KeyVariable, menuKey);
        IntPtr library = 0;
        IClassFactory? factory = null;
        IExplorerCommand? command = null;
        try
        {
            library = NativeLibrary.Load(dllPath);
            var export = NativeLibrary.GetExport(library, "DllGetClassObject");
            var dllGetClassObject = Marshal.GetDelegateForFunctionPointer<DllGetClassObject>(export);

            var clsid = CommandClass;
            var factoryId = typeof(IClassFactory).GUID;
            Marshal.ThrowExceptionForHR(dllGetClassObject(ref clsid, ref factoryId, out var factoryPtr));
            // The runtime wrapper takes its own reference, so the one handed out by the export is
            // released immediately to keep the count balanced.
            factory = (IClassFactory)Marshal.GetObjectForIUnknown(factoryPtr);
            Marshal.Release(factoryPtr);

            var commandId = typeof(IExplorerCommand).GUID;
            // Zero for the outer pointer means no aggregation.
            Marshal.ThrowExceptionForHR(factory.CreateInstance(0, ref commandId, out var commandPtr));
            command = (IExplorerCommand)Marshal.GetObjectForIUnknown(commandPtr);
            Marshal.Release(commandPtr);

            return Describe(command, subCommands: true);
        }
        finally
        {
            // The wrappers are released here, before the library is freed, so no object outlives
            // the code it runs in, even when a step failed.
            if (command is not null) Marshal.ReleaseComObject(command);
            if (factory is not null) Marshal.ReleaseComObject(factory);
            Environment.SetEnvironmentVariable(KeyVariable, previous);
            NativeLibrary.Free(library);
        }
    }

    private static Command Describe(IExplorerCommand command, bool subCommands)
    {
        // A zero items pointer asks for each value with no selection; title, flags and state must
        // succeed or Read throws.
        Marshal.ThrowExceptionForHR(command.GetTitle(0, out var title));
        // The icon is optional: any nonzero HRESULT yields null instead of an exception.
        var icon = command.GetIcon(0, out var location) == 0 ? location : null;
        Marshal.ThrowExceptionForHR(command.GetFlags(out var flags));
        Marshal.ThrowExceptionForHR(command.GetState(0, true, out var state));

        var children = new List<Command>();
        // If EnumSubCommands fails, children stays empty; passing false below limits recursion to
        // one level.
        if (subCommands && command.EnumSubCommands(out var enumeration) == 0)
        {
            var slot = new IExplorerCommand[1];
            // One command per call; the loop ends on S_FALSE (1) or any other non-S_OK result, or
            // when nothing was fetched. Each child and the enumerator are released even when a
            // child's Describe throws.
            try
            {
                while (enumeration.Next(1, slot, out var fetched) == 0 && fetched == 1)
                {
                    try { children.Add(Describe(slot[0], subCommands: false)); }
                    finally { Marshal.ReleaseComObject(slot[0]); }
                }
            }
            finally { Marshal.ReleaseComObject(enumeration); }
        }

        return new Command(title, icon, flags, state, children);
    }

    // Reports null when the package is absent, false when one is present but signed
    // for a different subject (so a stale registration can be told apart from none at all).
    internal static bool? PackageSignedBy(string directory, string subject)
    {
        var path = Path.Combine(directory, Sic.Core.Shell.ExplorerMenu.PackageFileName);
        if (!File.Exists(path)) return null;
        try
        {
            // Only the Subject string is compared, ordinally, so the expected value must match its
            // exact case and spacing.
            using var certificate = X509Certificate.CreateFromSignedFile(path);
            return string.Equals(certificate.Subject, subject, StringComparison.Ordinal);
        }
        catch (CryptographicException)
        {
            return false;   // unreadable PKCS#7
        }
    }

    // The shell interfaces under test.
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int DllGetClassObject(ref Guid classId, ref Guid interfaceId, out IntPtr result);

    /// <summary>
    /// PreserveSig on these members returns the raw HRESULT, so each caller chooses whether to
    /// throw.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("00000001-0000-0000-C000-000000000046")]
    private interface IClassFactory
    {
        [PreserveSig]
        int CreateInstance(IntPtr outer, ref Guid interfaceId, out IntPtr result);
        [PreserveSig]
        int LockServer([MarshalAs(UnmanagedType.Bool)] bool locked);
    }

    // Vendored from the Windows SDK's shobjidl_core.h.
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("a08ce4d0-fa25-44ab-b57c-c7b1c323e0b9")]
    private interface IExplorerCommand
    {
        /// <summary>
        /// Members follow vtable order; COM dispatch is by position, so reordering or dropping any,
        /// including ones not called here, would call the wrong method.
        /// </summary>
        [PreserveSig]
        int GetTitle(IntPtr items,
            [MarshalAs(UnmanagedType.LPWStr)] out string title);
        [PreserveSig]
        int GetIcon(IntPtr items,
            [MarshalAs(UnmanagedType.LPWStr)] out string icon);
        [PreserveSig]
        int GetToolTip(IntPtr items, out IntPtr tooltip);
        [PreserveSig]
        int GetCanonicalName(out Guid name);
        [PreserveSig]
        int GetState(IntPtr items, [MarshalAs(UnmanagedType.Bool)] bool okToBeSlow,
            out uint state);
        [PreserveSig]
        int Invoke(IntPtr items, IntPtr bindContext);
        [PreserveSig]
        int GetFlags(out uint flags);
        [PreserveSig]
        int EnumSubCommands(out IEnumExplorerCommand commands);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("a88826f8-186f-4987-aade-ea0cef8fbfe8")]
    private interface IEnumExplorerCommand
    {
        /// <summary>
        /// SizeParamIndex 0 sizes the marshalled array from count, so the array passed must hold at
        /// least count slots.
        /// </summary>
        [PreserveSig]
        int Next(uint count,
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IExplorerCommand[] commands,
            out uint fetched);
        [PreserveSig]
        int Skip(uint count);
        [PreserveSig]
        int Reset();
        [PreserveSig]
        int Clone(out IEnumExplorerCommand clone);
    }
}
