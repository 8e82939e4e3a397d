/*
 * Checks engine reloading against a private copy of the test SDK. A successful reload keeps
 * existing scanners working with their options, applies the new signatures and fires
 * EngineReloaded once. A failed reload fires nothing and leaves the scanner unable to scan.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Dalrotia.SavapiNET.Tests
{
    public class ReloadEngineTests
    {
        [Fact]
        public void ReloadEngineReinitializesScannersOnSuccessAndReleasesThemOnFailure()
        {
            // Works on a copy, so the signature file can be rewritten without changing the shared
            // test SDK folder.
            var sdk = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            foreach (var sdkFile in Directory.GetFiles(TestSdk.Folder))
                File.Copy(sdkFile, Path.Combine(sdk, Path.GetFileName(sdkFile)));
            var vdf = Path.Combine(sdk, "signatures.vdf");
            var file = TestSdk.WriteFile("RELOADED-SAMPLE");
            var reloaded = 0;
            EventHandler<EventArgs> onReloaded = (sender, e) => reloaded++;

            Savapi.SavapiSdkBinPath = sdk;
            Savapi.Initialize(1);
            Savapi.EngineReloaded += onReloaded;
            try
            {
                using (var scanner = Savapi.CreateScanner())
                {
                    scanner.Options.ScanTimeout = 500;
                    Assert.Equal("", scanner.ScanFile(file));
                    // Replaces the first line with a new version header and appends a signature
                    // matching the sample, so the reload has to pick up both.
                    File.WriteAllLines(vdf, new[] { "8.20.2.0 20261214" }.Concat(File.ReadAllLines(vdf).Skip(1))
                        .Concat(new[] { "MALWARE Test/Reloaded RELOADED-SAMPLE" }));

                    // LogOf captures the log lines written while the reload runs.
                    var log = TestSdk.LogOf(Savapi.ReloadEngine);

                    Assert.Equal("Test/Reloaded", scanner.ScanFile(file));
                    Assert.Equal(500u, scanner.Options.ScanTimeout);
                    Assert.Equal(new Version(8, 20, 2, 0), scanner.Options.VdfVersion);
                    Assert.Equal(1, reloaded);
                    // The single line names the directory the reload loaded the engine from. It
                    // must not be the SDK folder, and it must be gone once the reload ends.
                    var movedDirectory = Assert.Single(log).Split(": ")[0].Substring("Engine loaded from ".Length);
                    Assert.NotEqual(sdk, movedDirectory);
                    Assert.False(Directory.Exists(movedDirectory));

                    // With the signature file deleted the second reload fails, the event count
                    // stays at 1, and the scanner now throws.
                    File.Delete(vdf);
                    Savapi.ReloadEngine();

                    Assert.Equal(1, reloaded);
                    Assert.Throws<SavapiException>(() => scanner.ScanFile(file));
                }
            }
            finally
            {
                // Runs even when an assertion fails, so the static handler, state and temp folder
                // don't leak into other tests.
                Savapi.EngineReloaded -= onReloaded;
                Savapi.Uninitialize();
                Directory.Delete(sdk, true);
            }
        }
    }
}
