/*
 * Exercises the Options of one scanner against the test SDK. Written values must read back
 * unchanged. Read-only values must reflect the loaded engine and the current process. A refused
 * value must leave the previous one in place.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using Xunit;

namespace Dalrotia.SavapiNET.Tests
{
    public class SavapiOptionsTests : IDisposable
    {
        private readonly Scanner scanner;

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh initialization
        /// and scanner. Dispose releases the scanner before Uninitialize.
        /// </summary>
        public SavapiOptionsTests()
        {
            TestSdk.Initialize();
            scanner = Savapi.CreateScanner();
        }

        public void Dispose()
        {
            scanner.Dispose();
            Savapi.Uninitialize();
        }

        [Fact]
        public void SettableOptionsRoundTripThroughTheScannerInstance()
        {
            var options = scanner.Options;
            // 5 plus 60 gives a 65-character path, which checks that long string values come back
            // whole through the size-reporting get call.
            var longDirectory = "/tmp/" + new string('d', 60);

            options.ScanArchive = true;
            // 4000000000 is above int.MaxValue (2147483647) but fits in a uint, so the value must
            // travel unsigned.
            options.ArchiveMaxSize = 4000000000;
            options.TempDirectory = longDirectory;
            options.HeuristicLevel = HeuristicDetectionLevels.High;
            options.EnableNotify(NotifyCategory.OfficeMacro, true);

            Assert.True(options.ScanArchive);
            Assert.Equal(4000000000u, options.ArchiveMaxSize);
            Assert.Equal(longDirectory, options.TempDirectory);
            Assert.Equal(HeuristicDetectionLevels.High, options.HeuristicLevel);
            Assert.True(options.IsNotifyEnabled(NotifyCategory.OfficeMacro));
            // Enabling one notify category leaves the others off, and detection categories are
            // separate from notify categories.
            Assert.False(options.IsNotifyEnabled(NotifyCategory.Repair));
            Assert.False(options.IsCategoryEnabled(DetectionCategory.Dialer));
        }

        [Fact]
        public void ReadOnlyOptionsComeFromTheLoadedEngineAndTheProcess()
        {
            var options = scanner.Options;

            Assert.Equal(Savapi.Version, options.SavapiVersion);
            Assert.Equal(new Version(8, 3, 64, 2), options.SavapiEngineVersion);
            Assert.Equal(new Version(8, 20, 1, 12), options.VdfVersion);
            Assert.Equal(new DateTime(2026, 12, 1), options.VdfExpirationData);
            Assert.Equal(3u, options.VdfNumberOfSignatures);
            // The process id comes back as decimal text, compared using invariant culture.
            Assert.Equal(Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture), options.SavapiProcessId);
            Assert.Equal("ADSPY;APPL;BDC;DIAL;GAME;HIDDENEXT;JOKE;PCK;PHISH;SPR;ADWARE;PFS;PUA", options.SelectableDetect);
            Assert.Equal("Adware", options.GetDescription(DetectionCategory.Adwertisement));
            Assert.Equal(DateTime.MaxValue, options.SavapiExpirationData);
        }

        [Fact]
        public void ARefusedValueThrowsAndKeepsTheOldOne()
        {
            // 9 is not a defined level, and the SDK rejects it with InvalidParameter.
            var exception = Assert.Throws<SavapiException>(() =>
                scanner.Options.HeuristicLevel = (HeuristicDetectionLevels)9);

            Assert.Equal(Status.InvalidParameter, exception.Code);
            // Medium is the level in effect before the refused set, and it is still there
            // afterwards.
            Assert.Equal(HeuristicDetectionLevels.Medium, scanner.Options.HeuristicLevel);
        }
    }
}
