/*
 * Checks when the optional subsystems start and stop relative to the core SDK. It also checks that
 * on-access scanning hands each native instance to managed subscribers as a Scanner. The captured
 * log lines and the callback counts serve as evidence. Later initializations without a subsystem
 * must not try to shut it down again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Dalrotia.SavapiNET.Tests
{
    public class SubsystemTests
    {
        [Fact]
        public void ProtectionCloudGetsItsInitDataAfterTheCoreAndStopsBeforeIt()
        {
            // A first cycle outside LogOf keeps its messages out of the captured log.
            TestSdk.Initialize();
            Savapi.Uninitialize();

            var log = TestSdk.LogOf(() =>
            {
                Savapi.Initialize(1, ProtectionCloud.Enabled);
                Savapi.Uninitialize();
            });

            // The cloud starts after the engine loads and stops before the SDK uninitializes. Its
            // init data shows mode 0, 100 retries and a 1000 ms timeout.
            Assert.Equal(new[]
            {
                "Engine loaded from " + TestSdk.Folder + ": VDF 8.20.1.12 of 20261201, 3 signatures",
                "Protection cloud started: scan mode 0, library path " + TestSdk.Folder + ", certificate path "
                    + TestSdk.Folder + ", 100 blackout retries, blackout timeout 1000 ms",
                "Protection cloud stopped",
                "SAVAPI uninitialized"
            }, log);

            // A later Initialize without the protection cloud must not shut it down again.
            TestSdk.Initialize();
            Savapi.Uninitialize();
        }

        [Fact]
        public void OnAccessScannersAreCreatedConfiguredStartedAndReleased()
        {
            var created = new List<Scanner>();
            var released = 0;
            EventHandler<OnAccessInstanceEventArgs> onInit = (sender, e) =>
            {
                // Options set in the init callback must still be present on the instance
                // afterwards.
                e.scanner.Options.ScanArchive = true;
                created.Add(e.scanner);
            };
            EventHandler<OnAccessInstanceEventArgs> onUninit = (sender, e) => released++;
            Savapi.OnAccessScannerInitCallback += onInit;
            Savapi.OnAccessScannerUninitCallback += onUninit;
            try
            {
                Savapi.SavapiSdkBinPath = TestSdk.Folder;
                Savapi.Initialize(1, onAccessScan: OnAccessScan.Enabled);
                // Starting the scan before OnAccessCreateScanners has created the instances
                // throws.
                Assert.Throws<SavapiException>(() => Savapi.OnAccessStartScan());
                Savapi.Uninitialize();
                Savapi.Initialize(1, onAccessScan: OnAccessScan.Enabled);

                Savapi.OnAccessCreateScanners();
                // Sixteen distinct native handles show that each callback received its own
                // instance.
                Assert.Equal(16, created.Select(scanner => scanner.GetSavapiInstance()).Distinct().Count());
                Assert.All(created, scanner => Assert.True(scanner.Options.ScanArchive));
                Savapi.OnAccessStartScan();
                Savapi.OnAccessStopScan();
                Savapi.Uninitialize();
                // Uninitialize triggers the release callback once for every created instance.
                Assert.Equal(16, released);
            }
            finally
            {
                Savapi.OnAccessScannerInitCallback -= onInit;
                Savapi.OnAccessScannerUninitCallback -= onUninit;
            }

            // Releasing the instances that a later Initialize no longer tracks must not throw.
            Savapi.Initialize(1, onAccessScan: OnAccessScan.Enabled);
            Savapi.OnAccessCreateScanners();
            // Initialize is called again without an Uninitialize in between.
            Savapi.Initialize(1);
            Savapi.Uninitialize();

            // A later Initialize without on-access scanning must not shut it down again.
            TestSdk.Initialize();
            Savapi.Uninitialize();
        }
    }
}
