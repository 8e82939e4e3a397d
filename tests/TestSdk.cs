using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

// The tests share Savapi's static state and the stand-in's, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalrotia.SavapiNET.Tests
{
    /// <summary>
    /// The stand-in SDK folder that stubs/NativeStubs.targets lays out, and files to scan.
    /// </summary>
    internal static class TestSdk
    {
        public const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

        public static string Folder
        {
            get { return Path.Combine(AppContext.BaseDirectory, "Savapi"); }
        }

        /// <summary>
        /// Points Savapi at the SDK folder and initializes it.
        /// </summary>
        public static void Initialize()
        {
            Savapi.SavapiSdkBinPath = Folder;
            Savapi.Initialize(1);
        }

        /// <summary>
        /// Runs action with LogLevel Info and returns the messages logged meanwhile. Subscribing
        /// needs savapi.dll loaded, which an Initialize before does.
        /// </summary>
        public static List<string> LogOf(Action action)
        {
            var messages = new List<string>();
            EventHandler<LoggerEventArgs> handler = (sender, e) => messages.Add(e.Message);
            Savapi.OnLoggerMessage += handler;
            Savapi.LogLevel = LoggingLevel.Info;
            try
            {
                action();
            }
            finally
            {
                Savapi.OnLoggerMessage -= handler;
                Savapi.LogLevel = LoggingLevel.Warning;
            }
            return messages;
        }

        public static string WriteFile(string content)
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, content);
            return file;
        }
    }
}
