/*
 * Declares the managed signatures of the native scanner library and of the kernel32 calls that
 * load and free it. Every SDK entry point uses Cdecl and returns a Status, which the tests read
 * back from SavapiException.Code. The structs are laid out sequentially, so the native side sees
 * their fields in declaration order. The two delegate types are marshalled as Cdecl function
 * pointers for log output and for on-access instance creation and release.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// P/Invoke declarations of the SAVAPI SDK (savapi.dll) and of the kernel32 calls that load it
    /// from Savapi.SavapiSdkBinPath.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Every SDK import below binds by this bare name rather than by a path.
        /// </summary>
        private const string SavapiDll = "savapi.dll";

        /// <summary>
        /// SetLastError lets a failed load be read back afterwards with Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        internal static extern IntPtr LoadLibrary(string fileName);

        /// <summary>
        /// Also records the last error, so a failed free can be inspected the same way.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        internal static extern bool FreeLibrary(IntPtr module);

        /// <summary>
        /// The struct is passed by reference so the native call can fill in its four fields.
        /// </summary>
        [DllImport(SavapiDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_get_version(ref SAVAPI_version version);

        /// <summary>
        /// The same struct type is used for both the first load and SAVAPI_reload_engine_ex.
        /// </summary>
        [DllImport(SavapiDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_initialize(ref GlobalInitProperties initProperties);

        [DllImport(SavapiDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_uninitialize();

        [DllImport(SavapiDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_reload_engine_ex(ref GlobalInitProperties initProperties);

        [DllImport(SavapiDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_APC_initialize(ref ApcInitData initData);

        [DllImport(SavapiDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_APC_uninitialize();

        [DllImport(SavapiDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_OA_initialize(ref OnAccessInitData initData);

        /// <summary>
        /// Native code keeps these callbacks. The delegates must stay referenced from managed code
        /// for as long as the SDK may call them, or the garbage collector can free them.
        /// </summary>
        [DllImport(SavapiDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_OA_create_instances(OnAccessInstanceCallback initCallback,
            OnAccessInstanceCallback uninitCallback);

        [DllImport(SavapiDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_OA_start_scan();

        [DllImport(SavapiDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_OA_stop_scan();

        [DllImport(SavapiDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_OA_uninitialize();

        [DllImport(SavapiDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_set_log_callback(LogCallback callback, LoggingLevel level, IntPtr userData);

        /// <summary>
        /// No CharSet is given, so string parameters here and below are marshalled as ANSI.
        /// </summary>
        [DllImport(SavapiDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_extract_malware_names(string directory);

        /// <summary>
        /// Receives an opaque handle. SAVAPI_scan_file, SAVAPI_get and SAVAPI_set take this handle,
        /// and SAVAPI_release_instance gives it back.
        /// </summary>
        [DllImport(SavapiDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_create_instance(out IntPtr instance);

        [DllImport(SavapiDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_release_instance(IntPtr instance);

        /// <summary>
        /// Scans one file; the name of the malware found, or an empty string, is written into
        /// malwareName, which holds size characters.
        /// </summary>
        [DllImport(SavapiDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_scan_file(IntPtr instance, string fileName, StringBuilder malwareName,
            uint size);

        /// <summary>
        /// Writes the option's value into buffer; when it does not fit, sets size to what it needs
        /// and returns BufferTooSmall.
        /// </summary>
        [DllImport(SavapiDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_get(IntPtr instance, Options option, StringBuilder buffer, ref uint size);

        /// <summary>
        /// The value is always a string, so numeric and boolean options travel as text.
        /// </summary>
        [DllImport(SavapiDll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_set(IntPtr instance, Options option, string value);
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SAVAPI_version
    {
        /// <summary>
        /// The version is filled in as four unsigned parts, in this order.
        /// </summary>
        public uint major;
        public uint minor;
        public uint build_major;
        public uint build_minor;
    }

    /// <summary>
    /// The string fields are marshalled as ANSI character pointers, because the StructLayout gives
    /// no CharSet.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct GlobalInitProperties
    {
        public uint ProgramType;
        public uint ApiMajorVersion;
        public uint ApiMinorVersion;
        public string EngineDirectoryPath;
        public string VdfDirectoryPath;
        public string KeyFileName;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct OnAccessInitData
    {
        public uint scmPendingTime;
        public uint threadsNumber;
    }

    /// <summary>
    /// ModeFull is the only member and has the value 0, which the protection-cloud log reports as
    /// scan mode 0.
    /// </summary>
    internal enum ApcScanMode
    {
        ModeFull
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ApcInitData
    {
        /// <summary>
        /// The enum is marshalled as its underlying int.
        /// </summary>
        public ApcScanMode ScanMode;
        public string LibraryPath;
        public string CertificatePath;
        public uint BlackoutRetries;
        public uint BlackoutTimeout;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void LogCallback(LoggingLevel level, string message, IntPtr userData);

    /// <summary>
    /// savapi_fd is the native instance handle being created or released, and the int result is
    /// returned to the SDK.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int OnAccessInstanceCallback(IntPtr savapi_fd);
}
