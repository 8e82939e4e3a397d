/*
 * Covers the lifecycle of the static Savapi class against the test SDK. It checks loading and
 * unloading, failures on a missing signature file or scanned file, and detection categories
 * switched per scanner. It also checks native log messages reaching the managed event, and
 * extraction of the loaded malware names. Each test that initializes also uninitializes, mostly in
 * a finally block, because Savapi's state is shared by all tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Dalrotia.SavapiNET.Tests
{
    public class SavapiTests
    {
        [Fact]
        public void InitializeLoadsTheSdkFromItsFolderAndUninitializeEndsIt()
        {
            TestSdk.Initialize();
            Assert.True(Savapi.IsInitialized);
            Assert.Equal(1u, Savapi.GlobalInitProperties.ProductId);
            Assert.Equal(new Version(4, 2, 0, 17), Savapi.Version);
            Savapi.Uninitialize();
            Assert.False(Savapi.IsInitialized);

            // Once uninitialized, creating a scanner fails with NotInitialized.
            var exception = Assert.Throws<SavapiException>(() => Savapi.CreateScanner());
            Assert.Equal(Status.NotInitialized, exception.Code);
        }

        [Fact]
        public void InitializeWithoutSignatureFileThrowsItsStatus()
        {
            Savapi.SavapiSdkBinPath = TestSdk.Folder;
            // The signature directory points at the temp folder, which holds no signature file, so
            // the core initialization fails.
            var props = new SavapiGlobalInitProperties { ProductId = 1, VdfsDirectoryPath = Path.GetTempPath() };

            var exception = Assert.Throws<SavapiException>(() => Savapi.Initialize(props, ProtectionCloud.Disabled,
                OnAccessScan.Disabled, EngineReloadHandling.Automatic));
            // The native Status is carried unchanged in the exception's Code.
            Assert.Equal(Status.FileNotFound, exception.Code);
        }

        [Fact]
        public void ScanFileReportsMalwareCleanFilesAndMissingFiles()
        {
            TestSdk.Initialize();
            try
            {
                using (var scanner = Savapi.CreateScanner())
                {
                    // The sample is found even with text before the test string, so the match does
                    // not require it at the start of the file.
                    Assert.Equal("Eicar-Test-Signature", scanner.ScanFile(TestSdk.WriteFile("head " + TestSdk.Eicar)));
                    Assert.Equal("", scanner.ScanFile(TestSdk.WriteFile("nothing to see")));
                    // A missing path throws with FileNotFound rather than returning an empty name.
                    var exception = Assert.Throws<SavapiException>(() => scanner.ScanFile("/no/such/file"));
                    Assert.Equal(Status.FileNotFound, exception.Code);
                }
            }
            finally
            {
                Savapi.Uninitialize();
            }
        }

        [Fact]
        public void CategorySignaturesAreFoundOnlyOnceTheirCategoryIsEnabled()
        {
            var adware = TestSdk.WriteFile("BANNERPOP-ADWARE-SAMPLE");
            var joke = TestSdk.WriteFile("FAKEWIPE-JOKE-SAMPLE");
            TestSdk.Initialize();
            try
            {
                using (var scanner = Savapi.CreateScanner())
                using (var other = Savapi.CreateScanner())
                {
                    // Category signatures are off by default, so the adware sample scans clean
                    // until its category is enabled.
                    Assert.Equal("", scanner.ScanFile(adware));
                    scanner.Options.EnableCategory(DetectionCategory.Adwertisement, true);
                    Assert.Equal("Adware/BannerPop", scanner.ScanFile(adware));
                    Assert.Equal("", scanner.ScanFile(joke));
                    // Options belong to an instance: enabling a category on one scanner leaves the
                    // other scanner unaffected.
                    Assert.Equal("", other.ScanFile(adware));

                    // EnableAllCategories also turns on categories beyond the one needed here,
                    // such as PotentialUnwantedApplication.
                    other.Options.EnableAllCategories();
                    Assert.Equal("Joke/FakeWipe", other.ScanFile(joke));
                    Assert.True(other.Options.IsCategoryEnabled(DetectionCategory.PotentialUnwantedApplication));
                }
            }
            finally
            {
                Savapi.Uninitialize();
            }
        }

        [Fact]
        public void LogMessagesReachSubscribersFromTheRegisteredLevelUp()
        {
            var messages = new List<LoggerEventArgs>();
            EventHandler<LoggerEventArgs> handler = (sender, e) => messages.Add(e);
            var file = TestSdk.WriteFile(TestSdk.Eicar);
            // This first cycle runs before the handler is attached, so none of its messages are
            // collected.
            TestSdk.Initialize();
            Savapi.Uninitialize();
            Savapi.OnLoggerMessage += handler;
            try
            {
                TestSdk.Initialize();
                using (var scanner = Savapi.CreateScanner())
                    scanner.ScanFile(file);
                Savapi.Uninitialize();
                // At the default Warning level, the detection is the only message the scan
                // produces.
                var detection = Assert.Single(messages);
                Assert.Equal(LoggingLevel.Warning, detection.Level);
                Assert.Contains("Eicar-Test-Signature", detection.Message);
                Assert.Contains(file, detection.Message);

                // Set before the next Initialize. At Info the engine-load message, carrying the
                // SDK folder and signature count, also reaches the handler.
                Savapi.LogLevel = LoggingLevel.Info;
                TestSdk.Initialize();
                Savapi.Uninitialize();
                Assert.Contains(messages, e => e.Level == LoggingLevel.Info
                    && e.Message.Contains(TestSdk.Folder) && e.Message.Contains("3 signatures"));
            }
            finally
            {
                Savapi.OnLoggerMessage -= handler;
                // Restores the default level so later tests again receive Warning messages only.
                Savapi.LogLevel = LoggingLevel.Warning;
            }
        }

        [Fact]
        public void ExtractMalwareNamesWritesTheLoadedNamesIntoTheNamedFile()
        {
            var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            TestSdk.Initialize();
            try
            {
                // Writes exactly one file into the directory, and GetMalwareNamesFile then returns
                // its full path.
                Savapi.ExtractMalwareNames(directory.FullName);

                var file = Assert.Single(directory.GetFiles());
                Assert.Equal(file.FullName, Savapi.GetMalwareNamesFile());
                // Names are written one per line, in the same order as the loaded signatures.
                Assert.Equal(new[] { "Eicar-Test-Signature", "Adware/BannerPop", "Joke/FakeWipe" },
                    File.ReadAllLines(file.FullName));
                // A directory that does not exist makes the extraction throw.
                Assert.Throws<SavapiException>(() => Savapi.ExtractMalwareNames(Path.Combine(directory.FullName, "none")));
            }
            finally
            {
                Savapi.Uninitialize();
                directory.Delete(true);
            }
        }
    }
}
