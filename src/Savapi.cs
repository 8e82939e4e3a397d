using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// This class is the wrapper over SDK methods. It calls Initialize once and creates objects of Scanner class.
    /// Scanner class actually calls native methods (SAVAPI_*) to scan files and get details about the scanned file.
    /// </summary>
    public static class Savapi
    {
        /// <summary>
        /// Changing LogLevel re-registers the native log callback, so the level only reaches the
        /// SDK through RegisterLoggerCallback.
        /// </summary>
        private static LoggingLevel logLevel = LoggingLevel.Warning;
        private static EventHandler<LoggerEventArgs> onLoggerMessage;
        /// <summary>
        /// Held in a static field so the delegate passed to native code is not garbage collected
        /// while the SDK can still call it.
        /// </summary>
        private static LogCallback logCallback;
        private static Updater updater = new Updater();
        private static bool oaInitialized;
        private static bool apcInitialized;
        private static SavapiGlobalInitProperties globalInitProperties;
        /// <summary>
        /// Plain string concatenation: if BaseDirectory already ends in a separator the path gets a
        /// doubled backslash, which Windows accepts.
        /// </summary>
        private static string savapiSdkBinPath = AppDomain.CurrentDomain.BaseDirectory + @"\Savapi";

        private static IntPtr savapiModuleHandle = IntPtr.Zero;
        /// <summary>
        /// Kept in static fields for the same reason as logCallback: native code holds these
        /// delegates after SAVAPI_OA_create_instances returns.
        /// </summary>
        private static OnAccessInstanceCallback oaInitCallback;
        private static OnAccessInstanceCallback oaUninitCallback;
        public static OnAccess onAccess;
        private static List<OnAccessPtrScanners> onAccessPtrScanners;
        private static Mutex onAccessPtrScannersMutex;
        public static event EventHandler<OnAccessInstanceEventArgs> OnAccessScannerInitCallback;
        public static event EventHandler<OnAccessInstanceEventArgs> OnAccessScannerUninitCallback;
        public static EngineReloadHandling EngineReloadHandling { get; private set; }

        /// <summary>
        /// Event for logging .
        /// </summary> 
        public static event EventHandler<LoggerEventArgs> OnLoggerMessage
        {
            // Subscribing routes through AddLoggerEventHandler, which registers the native
            // callback on the first subscriber.
            add { AddLoggerEventHandler(value); }
            remove { RemoveLoggerEventHandler(value); }
        }
        /// <summary>
        /// Set logging level for SAVAPI.
        /// </summary>
        public static LoggingLevel LogLevel
        {
            get { return logLevel; }
            set
            {
                // Skips the native re-registration when the level is unchanged.
                if (logLevel == value)
                    return;

                logLevel = value;
                RegisterLoggerCallback();
            }
        }
        /// <summary>
        /// Return true if SavapiInitialize was successfully invoked.
        /// </summary>
        public static bool IsInitialized { get { return globalInitProperties != null; } }

        /// <summary>
        /// Return properties with which Savapi was initialized.
        /// </summary>
        public static SavapiGlobalInitProperties GlobalInitProperties { get { return globalInitProperties; } }

        /// <summary>
        /// Path to Savapi SDK to set engine directory to for initialization.
        /// </summary>
        public static string SavapiSdkBinPath { get => savapiSdkBinPath; set => savapiSdkBinPath = value; }

        
        /// <summary>
        /// Current SAVAPI version.
        /// </summary>
        public static Version Version
        {
            get
            {
                // Filled by the native call; each part is cast to int for System.Version, so a
                // component above int.MaxValue would turn negative and make the Version
                // constructor throw.
                SAVAPI_version savapi_Version = new SAVAPI_version();

                CheckResult(NativeMethods.SAVAPI_get_version(ref savapi_Version));

                return new Version((int) savapi_Version.major, (int) savapi_Version.minor, (int) savapi_Version.build_major,
                    (int) savapi_Version.build_minor);
            }
        }

        public static EventHandler<EventArgs> EngineReloaded;


        /// <summary>
        /// SAVAPI updater for initializing  updates.
        /// </summary>
        public static Updater Updater
        {
            get { return updater; }
            internal set { updater = value; }
        }

        /// <summary>
        /// SavapiInitialize must be invoked to SAVAPI to work.
        /// </summary>
        /// <param name="productId">Unique product identificator.</param>
        /// <param name="protectionCloud">Optional for SDK users. Indicate if the product uses the Protection Cloud.</param>
        /// <param name="onAccessScan">Optional for SDK users. Indicate if the product uses On-Access scanning.</param>
        /// <param name="engineReloadHandling">Optional for SDK users. Indicate engine reload handling type.</param>
        public static void Initialize(uint productId, ProtectionCloud protectionCloud = ProtectionCloud.Disabled,
            OnAccessScan onAccessScan = OnAccessScan.Disabled,
            EngineReloadHandling engineReloadHandling = EngineReloadHandling.Automatic)
        {
            // Every path property other than ProductId keeps the defaults taken from
            // SavapiSdkBinPath when the properties object is built.
            Initialize(new SavapiGlobalInitProperties { ProductId = productId }, protectionCloud, onAccessScan,
                engineReloadHandling);
        }

        /// <summary>
        /// SavapiInitialize must be invoked to SAVAPI to work.
        /// </summary>
        public static void Initialize(SavapiGlobalInitProperties globalInitProps, ProtectionCloud protectionCloud, OnAccessScan onAccessScan, EngineReloadHandling engineReloadHandling)
        {
            // Resets on-access state on every call, so calling Initialize again drops the scanners
            // tracked so far.
            onAccess = new OnAccess();
            onAccessPtrScanners = new List<OnAccessPtrScanners>();

            var myInitGlobalProps = new GlobalInitProperties
            {
                ProgramType = globalInitProps.ProductId,
                ApiMajorVersion = globalInitProps.ApiMajorVersion,
                ApiMinorVersion = globalInitProps.ApiMinorVersion,
                EngineDirectoryPath = globalInitProps.EngineDirectoryPath,
                VdfDirectoryPath = globalInitProps.VdfsDirectoryPath,
                KeyFileName = globalInitProps.KeyFileName
            };
            
            var oaInitData = new OnAccessInitData
            {
                scmPendingTime = 0,
                threadsNumber = 16
            };

            // When the SDK folder differs from the application folder, savapi.dll is loaded
            // explicitly from there first, so later P/Invoke calls bind to that copy instead of
            // searching the default paths.
            if (savapiSdkBinPath != AppDomain.CurrentDomain.BaseDirectory)
            {
                var savapiDll = Path.Combine(savapiSdkBinPath, "savapi.dll");

                savapiModuleHandle = NativeMethods.LoadLibrary(savapiDll);

                if (savapiModuleHandle == IntPtr.Zero)
                {
                    throw new FileNotFoundException("The SAVAPI binary could not be loaded", savapiDll);
                }
            }

            var apcInitData = new ApcInitData
            {
                ScanMode=ApcScanMode.ModeFull,
                LibraryPath = savapiSdkBinPath,
                CertificatePath = savapiSdkBinPath,
                BlackoutRetries = 100,
                BlackoutTimeout = 1000
            };

            
            // The core engine must be initialized before the cloud and on-access subsystems, and
            // Uninitialize tears them down in the reverse order.
            CheckResult(NativeMethods.SAVAPI_initialize(ref myInitGlobalProps));
            globalInitProperties = globalInitProps;
            
            if (protectionCloud == ProtectionCloud.Enabled)
            {
                CheckResult(NativeMethods.SAVAPI_APC_initialize(ref apcInitData));
                // Flags record which subsystems started, so Uninitialize only shuts down what was
                // actually initialized.
                apcInitialized = true;
            }
            
            if (onAccessScan == OnAccessScan.Enabled)
            {
                CheckResult(NativeMethods.SAVAPI_OA_initialize(ref oaInitData));
                oaInitialized = true;
            }
          
            EngineReloadHandling = engineReloadHandling;

            // Must run last; scanners created after this rely on the sync structures, and
            // Uninitialize disposes them.
            Scanner.CreateSyncStrctures();
        }

        /// <summary>
        /// First callback id when OA scanner is created.
        /// </summary>
        private static int OnAccessInitCallback(IntPtr savapi_fd)
        {
            // Handlers are expected to set tempHandleArg.scanner; whatever they leave there is
            // what gets tracked for this native handle.
            var tempHandleArg = new OnAccessInstanceEventArgs(ref savapi_fd);
            OnAccessScannerInitCallback.SafeInvoke(null, tempHandleArg);

            // The SDK may call this from several of its worker threads, so additions to the shared
            // list are serialized.
            onAccessPtrScannersMutex.WaitOne();

            onAccessPtrScanners.Add(new OnAccessPtrScanners { savapi_fd = savapi_fd, scanner = tempHandleArg.scanner });

            onAccessPtrScannersMutex.ReleaseMutex();
            return 0;
        }

        /// <summary>
        /// Last callback id when OA scanner is released.
        /// </summary>
        private static int OnAccessUninitCallback(IntPtr savapi_fd)
        {
            OnAccessScannerUninitCallback.SafeInvoke(null, new OnAccessInstanceEventArgs(ref savapi_fd));
            // Looks the scanner up by native handle under the same mutex as the additions, and
            // drops its entry; a handle that is not tracked (a later Initialize dropped it) is skipped.
            onAccessPtrScannersMutex.WaitOne();
            var onAccessPtrScanner = onAccessPtrScanners.Find(val => val.savapi_fd == savapi_fd);
            onAccessPtrScanners.Remove(onAccessPtrScanner);
            onAccessPtrScannersMutex.ReleaseMutex();
            onAccessPtrScanner?.scanner.Dispose();
            return 0;
        }

        /// <summary>
        /// Creates the OA scanner instances.
        /// </summary>
        public static void OnAccessCreateScanners()
        {
            oaInitCallback = OnAccessInitCallback;
            oaUninitCallback = OnAccessUninitCallback;
            // The mutex is created here, so the init callback cannot run before
            // OnAccessCreateScanners has been called.
            onAccessPtrScannersMutex = new Mutex();
            CheckResult(NativeMethods.SAVAPI_OA_create_instances(oaInitCallback, oaUninitCallback));
        }

        public static void OnAccessStartScan()
        {
            CheckResult(NativeMethods.SAVAPI_OA_start_scan());
        }

        public static void OnAccessStopScan()
        {
            CheckResult(NativeMethods.SAVAPI_OA_stop_scan());
        }

        public static void ReloadEngine()
        {
            var reloadEngineStatus = Status.Success;
            // Engine files are moved to a separate directory and the reload points at that copy;
            // disposing the helper happens before scanners are notified.
            using (var helper = new EngineReloadHelper(globalInitProperties.EngineDirectoryPath))
            {
                helper.MoveEngineFiles();

                var reloadProperties = globalInitProperties.Clone();
                reloadProperties.EngineDirectoryPath = helper.MovedDirectory;
                reloadProperties.VdfsDirectoryPath = helper.MovedDirectory;
                reloadEngineStatus = ReloadEngine(reloadProperties);
            }

            // Holding the global scanner mutex keeps scanners from running while they are released
            // or reinitialized for the new engine.
            Scanner.globalMutex.WaitOne();

            if (reloadEngineStatus != Status.Success)
            {
                // On failure scanners are only told to release; EngineReloaded is raised only
                // after a successful reload.
                Scanner.EngineReload.SafeInvoke(null, new ReloadEngineEventArgs(ReloadEvent.ReleaseScannerForEngineReload));
            }
            else
            {
                Scanner.EngineReload.SafeInvoke(null, new ReloadEngineEventArgs(ReloadEvent.ReinitializeScanner));
                EngineReloaded.SafeInvoke(null, new ReloadEngineEventArgs(ReloadEvent.SignalReloadDone));
            }

            Scanner.globalMutex.ReleaseMutex();
        }

        /// <summary>
        /// Returns the status instead of throwing, so the caller can notify scanners either way.
        /// Major and minor API versions are sent as 0 here.
        /// </summary>
        public static Status ReloadEngine(SavapiGlobalInitProperties globalInitProps)
        {
            var reloadEngineGlobalProps = new GlobalInitProperties
            {
                ProgramType = globalInitProps.ProductId,
                ApiMajorVersion = 0,
                ApiMinorVersion = 0,
                EngineDirectoryPath = globalInitProps.EngineDirectoryPath,
                VdfDirectoryPath = globalInitProps.VdfsDirectoryPath,
                KeyFileName = globalInitProps.KeyFileName
            };

            return NativeMethods.SAVAPI_reload_engine_ex(ref reloadEngineGlobalProps);
        }

        /// <summary>
        /// SavapiUninitialize is called after finishing to use a Savapi instance routines (ex. scanning a file).
        /// </summary>
        public static void Uninitialize()
        {
            if (oaInitialized)
            {
                CheckResult(NativeMethods.SAVAPI_OA_uninitialize());
                // Disposed after OA shutdown, whose uninit callbacks still take it; it is null
                // when OnAccessCreateScanners never ran.
                onAccessPtrScannersMutex?.Dispose();
                oaInitialized = false;
            }

            if (apcInitialized)
            {
                CheckResult(NativeMethods.SAVAPI_APC_uninitialize());
                apcInitialized = false;
            }
            
            // Core shutdown comes after the OA and cloud subsystems, mirroring Initialize.
            CheckResult(NativeMethods.SAVAPI_uninitialize());
            globalInitProperties = null;
           
            if (savapiModuleHandle != IntPtr.Zero)
            {
                // The library is freed only after SAVAPI_uninitialize, since native calls before
                // that still need the loaded module.
                NativeMethods.FreeLibrary(savapiModuleHandle);
            }

            Scanner.DisposeSyncStructures();
        }

        /// <summary>
        /// Create a Savapi instance.
        /// </summary>
        public static Scanner CreateScanner()
        {
            return new Scanner();
        }

        private static Scanner CreateScanner(IntPtr savapi_fd)
        {
            return new Scanner(ref savapi_fd);
        }

        private static void RegisterLoggerCallback()
        {
            CheckResult(NativeMethods.SAVAPI_set_log_callback(logCallback, LogLevel, IntPtr.Zero));
        }

        private static void LoggerCallback(LoggingLevel loggingLevel, string loggingMessage, IntPtr userData)
        {
            onLoggerMessage.SafeInvoke(null, new LoggerEventArgs(loggingLevel, loggingMessage));
        }

        private static void RemoveLoggerEventHandler(EventHandler<LoggerEventArgs> value)
        {
            if (onLoggerMessage != null)
                onLoggerMessage -= value;
        }

        private static void AddLoggerEventHandler(EventHandler<LoggerEventArgs> value)
        {
            // The native callback is registered only for the first subscriber; later ones just
            // join the managed delegate.
            if (onLoggerMessage == null)
            {
                logCallback = LoggerCallback;
                RegisterLoggerCallback();
            }
            onLoggerMessage += value;

        }
        /// <summary>
        /// Turns any non-success native status into a SavapiException that carries the status code.
        /// </summary>
        internal static void CheckResult(Status status)
        {
            if (status != Status.Success)
            {
                throw new SavapiException(status);
            }
        }

        /// <summary>
        ///  Extracts all current malware names from the malware names file.
        /// </summary>
        /// <param name="directory">Path to directory where malware names file is.</param>
        public static void ExtractMalwareNames(string directory)
        {
            CheckResult(NativeMethods.SAVAPI_extract_malware_names(directory));
        }

        /// <summary>
        /// Returns info about malwarenames file.
        /// </summary>
        /// <returns>Pathname of the current detection name file.</returns>
        public static string GetMalwareNamesFile()
        {
            // Uses a short-lived scanner just to read the option; it is disposed when the using
            // block ends.
            using (var scanner = Savapi.CreateScanner())
            {
                return scanner?.Options.SavapiGetString(Options.SAVAPI_OPTION_MALWARE_NAMES_FILE);
            }
        }
    }
}
