using System;
using System.Text;
using System.Threading;

namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// A SAVAPI instance that scans files. Scans and option calls take the scanner's own lock, and
    /// wait while Savapi.ReloadEngine holds globalMutex.
    /// </summary>
    public class Scanner : IDisposable
    {
        /// <summary>
        /// Held by Savapi.ReloadEngine while the scanners are released or reinitialized.
        /// </summary>
        public static Mutex globalMutex;

        /// <summary>
        /// Raised by Savapi.ReloadEngine; every scanner made by Savapi.CreateScanner follows it.
        /// </summary>
        public static EventHandler<ReloadEngineEventArgs> EngineReload;

        private readonly object scannerLock = new object();
        private readonly bool ownsInstance;
        private IntPtr savapiInstance;

        /// <summary>
        /// Creates a SAVAPI instance of its own, released by Dispose.
        /// </summary>
        public Scanner()
        {
            Savapi.CheckResult(NativeMethods.SAVAPI_create_instance(out savapiInstance));
            ownsInstance = true;
            Options = new SavapiOptions(this);
            EngineReload += OnEngineReload;
        }

        /// <summary>
        /// Wraps an instance that SAVAPI owns (On-Access); it is never released here.
        /// </summary>
        public Scanner(ref IntPtr savapi_fd)
        {
            savapiInstance = savapi_fd;
            Options = new SavapiOptions(this);
        }

        /// <summary>
        /// The options of this scanner's SAVAPI instance.
        /// </summary>
        public SavapiOptions Options { get; private set; }

        /// <summary>
        /// Called by Savapi.Initialize; Savapi.Uninitialize disposes them.
        /// </summary>
        public static void CreateSyncStrctures()
        {
            globalMutex = new Mutex();
        }

        public static void DisposeSyncStructures()
        {
            globalMutex.Dispose();
        }

        public IntPtr GetSavapiInstance()
        {
            return savapiInstance;
        }

        /// <summary>
        /// Takes the scanner's lock, once Savapi.ReloadEngine no longer holds globalMutex.
        /// </summary>
        public void Lock()
        {
            globalMutex.WaitOne();
            Monitor.Enter(scannerLock);
            globalMutex.ReleaseMutex();
        }

        public void Release()
        {
            Monitor.Exit(scannerLock);
        }

        /// <summary>
        /// Scans one file.
        /// </summary>
        /// <returns>The name of the malware found, or an empty string when the file is clean.</returns>
        public string ScanFile(string fileName)
        {
            var malwareName = new StringBuilder(256);
            Status result;

            Lock();
            try
            {
                result = NativeMethods.SAVAPI_scan_file(savapiInstance, fileName, malwareName,
                    (uint)malwareName.Capacity);
            }
            finally
            {
                Release();
            }

            Savapi.CheckResult(result);
            return malwareName.ToString();
        }

        /// <summary>
        /// Stops following EngineReload and releases the instance that this scanner created.
        /// </summary>
        public void Dispose()
        {
            EngineReload -= OnEngineReload;
            if (ownsInstance)
                ReleaseInstance();
        }

        private void OnEngineReload(object sender, ReloadEngineEventArgs e)
        {
            Lock();
            try
            {
                ReleaseInstance();
                if (e.ReloadEvent == ReloadEvent.ReinitializeScanner)
                {
                    Savapi.CheckResult(NativeMethods.SAVAPI_create_instance(out savapiInstance));
                    Options.Reload();
                }
            }
            finally
            {
                Release();
            }
        }

        private void ReleaseInstance()
        {
            if (savapiInstance != IntPtr.Zero)
                NativeMethods.SAVAPI_release_instance(savapiInstance);
            savapiInstance = IntPtr.Zero;
        }
    }
}
