using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Dalrotia.SavapiNET
{
   public class SavapiOptions
   {
      private Scanner scanner;
      /// <summary>
      /// Dictionary of modified options to be saved later, used for engine reload
      /// </summary>
      private readonly Dictionary<Options, string> modifiedOptions;
      /// <summary>
      /// Built without a scanner; the native get and set helpers need one and would fail on this
      /// instance.
      /// </summary>
      internal SavapiOptions()
      {
         modifiedOptions = new Dictionary<Options, string>();
      }

      internal SavapiOptions(Scanner scanner)
      {
         this.scanner = scanner;
         modifiedOptions = new Dictionary<Options, string>();
      }

      /// <summary>
      /// Reload all the remembered options
      /// </summary>
      public void Reload()
      {
         // Uses the no-lock setter because it runs while the caller already holds the scanner lock
         // during reload. ToList snapshots the pairs, since each set writes back into the
         // dictionary.
         modifiedOptions.ToList().ForEach(pair => SavapiSetStringNoLock(pair.Key, pair.Value));
      }

      /// <summary>
      /// Gets or sets scanning archives.  Be carefull when enabling archive scan (it costs a lot of performance).
      /// </summary>
      public bool ScanArchive
      {
         get { return SavapiGetBool(Options.SAVAPI_OPTION_ARCHIVE_SCAN); }
         set { SavapiSetBool(Options.SAVAPI_OPTION_ARCHIVE_SCAN, value); }
      }

      /// <summary>
      /// Gets or sets maximum archive size.  
      /// </summary>
      public uint ArchiveMaxSize
      {
         get { return SavapiGetInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_SIZE); }
         set { SavapiSetInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_SIZE, value); }
      }

      /// <summary>
      /// Gets or sets maximum supported archive recursion.
      /// </summary>
      public uint ArchiveMaxRecursion
      {
         get { return SavapiGetInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_REC); }
         set { SavapiSetInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_REC, value); }
      }

      /// <summary>
      /// Gets or sets Maximum supported archive compression ratio (99:1)
      /// </summary>
      public uint ArchiveMaxRatio
      {
         get { return SavapiGetInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_RATIO); }
         set { SavapiSetInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_RATIO, value); }
      }

      /// <summary>
      /// Gets or sets maximum number of files within an archive.      
      /// </summary>
      public uint ArchiveMaxCount
      {
         get { return SavapiGetInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_COUNT); }
         set { SavapiSetInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_COUNT, value); }
      }

      /// <summary>
      /// Gets or sets reporting of encrypted archives or mime objects as "unusual file type"
      /// </summary>
      public bool ReportEncryptedMime
      {
         get { return SavapiGetBool(Options.SAVAPI_OPTION_REPORT_ENCRYPTED_MIME); }
         set { SavapiSetBool(Options.SAVAPI_OPTION_REPORT_ENCRYPTED_MIME, value); }
      }

      /// <summary>
      /// Gets or sets scan of user mailboxes. On agressive scanning level, mailboxes are scanned also if MailboxScan==False. 
      /// </summary>
      public bool MailboxScan
      {
         get { return SavapiGetBool(Options.SAVAPI_OPTION_MAILBOX_SCAN); }
         set { SavapiSetBool(Options.SAVAPI_OPTION_MAILBOX_SCAN, value); }
      }

      /// <summary>
      /// Option for controlling heuristic macro detection.
      /// </summary>
      public bool HeuristicMacroDetection
      {
         get { return SavapiGetBool(Options.SAVAPI_OPTION_HEUR_MACRO); }
         set { SavapiSetBool(Options.SAVAPI_OPTION_HEUR_MACRO, value); }
      }

      /// <summary>
      /// Set the heuristic level
      /// </summary>
      public HeuristicDetectionLevels HeuristicLevel
      {
         get { return (HeuristicDetectionLevels)SavapiGetInt(Options.SAVAPI_OPTION_HEUR_LEVEL); }
         set { SavapiSetInt(Options.SAVAPI_OPTION_HEUR_LEVEL, (uint)value); }
      }

      /// <summary>
      /// Gets or sets the temporary directory used for scanning.
      /// </summary>
      public string TempDirectory
      {
         get { return SavapiGetString(Options.SAVAPI_OPTION_SCAN_TEMP); }
         set { SavapiSetString(Options.SAVAPI_OPTION_SCAN_TEMP, value); }
      }

      /// <summary>
      /// Gets or sets the scan timeout in milliseconds for a single file.
      /// </summary>
      public uint ScanTimeout
      {
         get { return SavapiGetInt(Options.SAVAPI_OPTION_SCAN_TIMEOUT); }
         set { SavapiSetInt(Options.SAVAPI_OPTION_SCAN_TIMEOUT, value); }
      }

      /// <summary>
      /// Gets or sets the value that indicates if is clean or repair.
      /// </summary>
      public bool Repair
      {
         get { return SavapiGetBool(Options.SAVAPI_OPTION_REPAIR); }
         set { SavapiSetBool(Options.SAVAPI_OPTION_REPAIR, value); }
      }

      public string ScanMode
      {
         get { return SavapiGetString(Options.SAVAPI_OPTION_SCAN_MODE); }
         set { SavapiSetString(Options.SAVAPI_OPTION_SCAN_MODE, value); }
      }

      /// <summary>
      /// Gets or sets the value that if enables or not the MIME scan.
      /// </summary>
      public bool MimeScan
      {
         get { return SavapiGetBool(Options.SAVAPI_OPTION_MIME_SCAN); }
         set { SavapiSetBool(Options.SAVAPI_OPTION_MIME_SCAN, value); }
      }

      /// <summary>
      /// Gets or sets the value that if enables or not the PGP detection.
      /// </summary>
      public bool PgpScan
      {
         get { return SavapiGetBool(Options.SAVAPI_OPTION_PGP_SCAN); }
         set { SavapiSetBool(Options.SAVAPI_OPTION_PGP_SCAN, value); }
      }

      /// <summary>
      /// Gets or sets the value that if enables or not the scan progress notifications.
      /// </summary>
      public bool ScanProgress
      {
         get { return SavapiGetBool(Options.SAVAPI_OPTION_SCAN_PROGRESS); }
         set { SavapiSetBool(Options.SAVAPI_OPTION_SCAN_PROGRESS, value); }
      }

      /// <summary>
      /// Gets or sets the value that indicates the timeout of the communication (ms).
      /// </summary>
      public uint ApcScanTimeout
      {
         get { return SavapiGetInt(Options.SAVAPI_OPTION_APC_CONNECTION_TIMEOUT); }
         set { SavapiSetInt(Options.SAVAPI_OPTION_APC_CONNECTION_TIMEOUT, value); }
      }


      /// <summary>
      /// Gets the current version
      /// </summary>
      public Version SavapiVersion
      {
         get
         {
            string versionString = SavapiGetString(Options.SAVAPI_OPTION_SAVAPI);
            // An empty string from a failed read gives Version 0.0 instead of a parse exception.
            return string.IsNullOrEmpty(versionString) ? new Version() : new Version(versionString);
         }
      }

      /// <summary>
      /// Gets the current engine version
      /// </summary>
      public Version SavapiEngineVersion
      {
         // Unlike SavapiVersion, an empty result here makes the Version constructor throw.
         get { return new Version(SavapiGetString(Options.SAVAPI_OPTION_AVE_VERSION)); }
      }

      /// <summary>
      /// Gets the current VDF version
      /// </summary>
      public Version VdfVersion
      {
         get { return new Version(SavapiGetString(Options.SAVAPI_OPTION_VDF_VERSION)); }
      }

      /// <summary>
      /// Gets current pid
      /// </summary>
      public string SavapiProcessId
      {
         get { return SavapiGetString(Options.SAVAPI_OPTION_PID); }
      }

      /// <summary>
      /// Gets savapi expiration date.
      /// </summary>
      public DateTime SavapiExpirationData
      {
         get
         {
            string date = SavapiGetString(Options.SAVAPI_OPTION_EXPIRE);
            // A missing or short value is treated as never expiring (DateTime.MaxValue). A value
            // such as "20301231" parses as 31 December 2030.
            return date != null && date.Length >= 8
                ? DateTime.ParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture)
                : DateTime.MaxValue;
         }
      }

      /// <summary>
      /// Gets vdf expiration date.
      /// </summary>
      public DateTime VdfExpirationData
      {
         get
         {
            // Throws FormatException if the read fails and returns an empty string.
            return DateTime.ParseExact(SavapiGetString(Options.SAVAPI_OPTION_VDF_DATE), "yyyyMMdd",
                CultureInfo.InvariantCulture);
         }
      }

      /// <summary>
      /// Get number of vdf signatures.
      /// </summary>
      public uint VdfNumberOfSignatures
      {
         get { return SavapiGetInt(Options.SAVAPI_OPTION_VDFSIGCOUNT); }
      }

      public string SelectableDetect
      {
         get { return SavapiGetString(Options.SAVAPI_OPTION_SELECTABLE_DETECT); }
      }

      public string GetDescription(DetectionCategory category)
      {
         return SavapiGetString(CategoryToSavapiDescription(category));
      }

      /// <summary>
      /// Enable/Disable detection category.
      /// </summary>
      /// <param name="category">ID of detection </param>
      /// <param name="enable">Enable value</param>
      public void EnableCategory(DetectionCategory category, bool enable)
      {
         SavapiSetBool(CategoryToSavapiDetectOption(category), enable);
      }

      /// <summary>
      /// Enable all detection categories for a single file.
      /// </summary>
      public void EnableAllCategories()
      {
         SavapiSetBool(Options.SAVAPI_OPTION_DETECT_ALLTYPES, true);
      }

      /// <summary>
      /// Returns information if detection categoriy is enabled
      /// </summary>
      public bool IsCategoryEnabled(DetectionCategory category)
      {
         return SavapiGetBool(CategoryToSavapiDetectOption(category));
      }

      /// <summary>
      /// Enable notification categories.
      /// </summary>
      /// <param name="category">ID of notification </param>
      /// <param name="enable">Enable value</param>
      public void EnableNotify(NotifyCategory category, bool enable)
      {
         SavapiSetBool(CategoryToSavapiNotifyCategory(category), enable);
      }

      /// <summary>
      /// Returns information if notification categoriy is enabled
      /// </summary>
      public bool IsNotifyEnabled(NotifyCategory category)
      {
         return SavapiGetBool(CategoryToSavapiNotifyCategory(category));
      }

      private static Options CategoryToSavapiDescription(DetectionCategory category)
      {
         switch (category)
         {
            case DetectionCategory.AdvertisingSpy:
               return Options.SAVAPI_OPTION_DESCR_ADSPY;
            case DetectionCategory.ApplicationOfDubiousOrigin:
               return Options.SAVAPI_OPTION_DESCR_APPL;
            case DetectionCategory.BackdoorControlSoftware:
               return Options.SAVAPI_OPTION_DESCR_BDC;
            case DetectionCategory.Dialer:
               return Options.SAVAPI_OPTION_DESCR_DIAL;
            case DetectionCategory.Game:
               return Options.SAVAPI_OPTION_DESCR_GAME;
            case DetectionCategory.HiddenExtension:
               return Options.SAVAPI_OPTION_DESCR_HIDDENEXT;
            case DetectionCategory.JokeProgram:
               return Options.SAVAPI_OPTION_DESCR_JOKE;
            case DetectionCategory.Compression:
               return Options.SAVAPI_OPTION_DESCR_PCK;
            case DetectionCategory.Phishing:
               return Options.SAVAPI_OPTION_DESCR_PHISH;
            case DetectionCategory.SecurityViolation:
               return Options.SAVAPI_OPTION_DESCR_SPR;
            case DetectionCategory.Adwertisement:
               return Options.SAVAPI_OPTION_DESCR_ADWARE;
            case DetectionCategory.PotentialFraudulentSoftware:
               return Options.SAVAPI_OPTION_DESCR_PFS;
            case DetectionCategory.PotentialUnwantedApplication:
               return Options.SAVAPI_OPTION_DESCR_PUA;
            default:
               // Any category not listed here throws.
               throw new ArgumentException();
         }
      }

      private static Options CategoryToSavapiDetectOption(DetectionCategory category)
      {
         switch (category)
         {
            case DetectionCategory.AdvertisingSpy:
               return Options.SAVAPI_OPTION_DETECT_ADSPY;
            case DetectionCategory.ApplicationOfDubiousOrigin:
               return Options.SAVAPI_OPTION_DETECT_APPL;
            case DetectionCategory.BackdoorControlSoftware:
               return Options.SAVAPI_OPTION_DETECT_BDC;
            case DetectionCategory.Dialer:
               return Options.SAVAPI_OPTION_DETECT_DIAL;
            case DetectionCategory.Game:
               return Options.SAVAPI_OPTION_DETECT_GAME;
            case DetectionCategory.HiddenExtension:
               return Options.SAVAPI_OPTION_DETECT_HIDDENEXT;
            case DetectionCategory.JokeProgram:
               return Options.SAVAPI_OPTION_DETECT_JOKE;
            case DetectionCategory.Compression:
               return Options.SAVAPI_OPTION_DETECT_PCK;
            case DetectionCategory.Phishing:
               return Options.SAVAPI_OPTION_DETECT_PHISH;
            case DetectionCategory.SecurityViolation:
               return Options.SAVAPI_OPTION_DETECT_SPR;
            case DetectionCategory.Adwertisement:
               return Options.SAVAPI_OPTION_DETECT_ADWARE;
            case DetectionCategory.PotentialFraudulentSoftware:
               return Options.SAVAPI_OPTION_DETECT_PFS;
            case DetectionCategory.PotentialUnwantedApplication:
               return Options.SAVAPI_OPTION_DETECT_PUA;
            default:
               throw new ArgumentException();
         }
      }

      private static Options CategoryToSavapiNotifyCategory(NotifyCategory category)
      {
         switch (category)
         {
            case NotifyCategory.Repair:
               return Options.SAVAPI_OPTION_NOTIFY_REPAIR;
            case NotifyCategory.Office:
               return Options.SAVAPI_OPTION_NOTIFY_OFFICE;
            case NotifyCategory.OfficeMacro:
               return Options.SAVAPI_OPTION_NOTIFY_OFFICE_MACRO;
            case NotifyCategory.AlertUrl:
               return Options.SAVAPI_OPTION_NOTIFY_ALERTURL;
            default:
               throw new ArgumentException();
         }
      }

      internal string SavapiGetString(Options option)
      {
         // Starts with a 32-character buffer; longer values trigger one retry at the size the SDK
         // reports.
         return SavapiGetString(option, 32);
      }

      internal virtual string SavapiGetString(Options option, uint initialBufferSize)
      {
         uint bufferSize = initialBufferSize;
         var buffer = new StringBuilder((int)initialBufferSize);
         Status result;

         try
         {
            scanner.Lock();
            result = NativeMethods.SAVAPI_get(scanner.GetSavapiInstance(), option, buffer, ref bufferSize);

            // The SDK writes the needed size into bufferSize; the buffer grows once and the call
            // is retried. A second failure yields an empty string.
            if (result == Status.BufferTooSmall)
            {
               buffer.Capacity = (int) bufferSize;
               result = NativeMethods.SAVAPI_get(scanner.GetSavapiInstance(), option, buffer, ref bufferSize);
            }
         }
         finally
         {
            scanner.Release();
         }

         // Failures return an empty string instead of throwing; the bool and int readers turn that
         // into an exception.
         return result == Status.Success ? buffer.ToString() : string.Empty;
      }

      private bool SavapiGetBool(Options option)
      {
         var returnValue = SavapiGetString(option);
         if (string.IsNullOrEmpty(returnValue))
            throw new Exception();

         // Any value other than "1" reads as false.
         return returnValue == "1";
      }

      private uint SavapiGetInt(Options option)
      {
         var returnValue = SavapiGetString(option);
         if (string.IsNullOrEmpty(returnValue))
            throw new Exception();

         // Throws FormatException or OverflowException if the SDK returns a non-numeric or
         // out-of-range value.
         return Convert.ToUInt32(returnValue);
      }

      internal virtual void SavapiSetString(Options option, string value)
      {
         try
         {
            scanner.Lock();
            // Only successful sets are recorded for replay, under the lock that Reload runs under.
            SavapiSetStringNoLock(option, value);
         }
         finally
         {
            scanner.Release();
         }
      }

      /// <summary>
      /// The caller must already hold the scanner lock.
      /// </summary>
      internal virtual void SavapiSetStringNoLock(Options option, string value)
      {
         var result = NativeMethods.SAVAPI_set(scanner.GetSavapiInstance(), option, value);
         Savapi.CheckResult(result);
         SaveAsModifiedOption(option, value);
      }

      private void SaveAsModifiedOption(Options option, string value)
      {
         modifiedOptions[option] = value;
      }

      private void SavapiSetBool(Options option, bool value)
      {
         // Booleans are sent as "1" and "0", the same form SavapiGetBool reads back.
         SavapiSetString(option, value ? "1" : "0");
      }

      private void SavapiSetInt(Options option, uint value)
      {
         SavapiSetString(option, value.ToString());
      }
   }
}
