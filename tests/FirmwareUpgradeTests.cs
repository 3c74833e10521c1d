/*
 * Runs whole firmware upgrades on Host.Run, mostly against a StandInDevice at a loopback address,
 * and checks the plugin's return value, the messages in device.LogItems and the versions and
 * registers read back from the device. Successful upgrades must bring both versions to the
 * package's and write the earlier configuration back. Failing upgrades must leave the expected
 * message, and some must also leave the device on version 2.00. A nested subclass switches the
 * device's HTTP server off before the base upgrade runs, so that sending the images fails.
 */
using System.IO;
using Evritor.UpgradePluginContract;
using Evritor.UpgradeUtility;
using Stubs;
using Xunit;

namespace UpgradePluginContract.Tests
{
    public class FirmwareUpgradeTests
    {
        /// <summary>
        /// Subclass that switches the HTTP server off through the inherited _eurombusOPCService
        /// field and then hands over to the base upgrade, so the test can watch the upgrade fail
        /// when it sends the images.
        /// </summary>
        private class HttpOffBeforeTheUpgradePlugin : IFirmwareUpgradePlugin
        {
            public override bool Execute_Upgrade()
            {
                _eurombusOPCService.EnableHTTPServer(_firmwareUpgradeDeviceInfo, false);
                return base.Execute_Upgrade();
            }

            /// <summary>
            /// Replaces the base reboot wait with one second to keep the failing test short.
            /// </summary>
            protected override int GetMinimumDeviceRebootTimeInSeconds()
            {
                return 1;
            }
        }

        /// <summary>
        /// Runs the stock plugin on Host.Run. When no settings are passed, a fresh Host.Settings
        /// gives the call its own clone folder.
        /// </summary>
        private static bool Upgrade(FirmwareUpgradeData device, string package, UserConfigSettings settings = null)
        {
            return Host.Run((worker, ui) => new IFirmwareUpgradePlugin().Perform_FirmwareUpgrade(device, package, worker, ui, settings ?? Host.Settings()));
        }

        [Fact]
        public void UpgradeBringsTheDeviceToThePackageVersionsAndRestoresItsConfiguration()
        {
            // Each StandInDevice in these tests has its own loopback address, so devices from test
            // classes that run side by side do not clash.
            using (StandInDevice standIn = new StandInDevice("127.0.0.11", "Mini8"))
            {
                FirmwareUpgradeData device = Host.Device("127.0.0.11", "Mini8");

                // Passing device.LogItems as the message puts the plugin's log into the failure
                // output.
                Assert.True(Upgrade(device, Host.Package("Mini8", "2.05")), device.LogItems);

                Assert.Equal("2.05", standIn.FirmwareVersion);
                Assert.Equal("2.05", standIn.DeviceVersion);
                // The five values in Host.Configuration order are expected to match the
                // configuration the device held before the upgrade, which shows that it was
                // written back after the new firmware.
                Assert.Equal(new ushort[] { 11, 5, 250, 25, 300 }, Host.Configuration(standIn));
                Assert.Equal(1, standIn["Comms.PasswordSet"]);
                Assert.Equal(StandInDevice.OperatorMode, standIn["Instrument.Mode"]);
            }
        }

        [Fact]
        public void FirmwareThatCannotBeSentFailsTheUpgradeWithoutSendingTheDeviceImage()
        {
            using (StandInDevice standIn = new StandInDevice("127.0.0.14", "Mini8"))
            {
                FirmwareUpgradeData device = Host.Device("127.0.0.14", "Mini8");

                // Calls Host.Run directly because the Upgrade helper always builds the stock
                // plugin.
                Assert.False(Host.Run((worker, ui) => new HttpOffBeforeTheUpgradePlugin().Perform_FirmwareUpgrade(device, Host.Package("Mini8", "2.05"), worker, ui, Host.Settings())));

                // Both versions still read 2.00, so neither image took effect.
                Assert.Equal("2.00", standIn.FirmwareVersion);
                Assert.Equal("2.00", standIn.DeviceVersion);
            }
        }

        [Fact]
        public void PackageWhoseSignatureDoesNotMatchIsRefused()
        {
            // Works on a copy so that appending to device.bin leaves the shared sample package
            // alone. The extra bytes change the image, so the stored signature no longer matches.
            string package = Host.CopyOf(Path.Combine(Host.Samples, "firmware-upf"));
            File.AppendAllText(Path.Combine(package, "device.bin"), "edited\n");
            // No StandInDevice runs at this address, so the test expects the package check to
            // refuse the upgrade first.
            FirmwareUpgradeData device = Host.Device("127.0.0.1", "EPack");

            Assert.False(Upgrade(device, package));
            Assert.Contains("Unpacked Firmware Upgrade upf file unsuccessful", device.LogItems);
        }

        [Fact]
        public void PackageForAnotherDeviceTypeIsRefused()
        {
            FirmwareUpgradeData device = Host.Device("127.0.0.1", "EPack");

            Assert.False(Upgrade(device, Host.Package("Mini8", "2.05")));
            Assert.Contains("Incompatible upgrade: The upgrade file is for device type Mini8", device.LogItems);
        }

        [Fact]
        public void VersionReadBackThatDiffersFromThePackageIsReportedUnsuccessful()
        {
            using (StandInDevice standIn = new StandInDevice("127.0.0.12", "Mini8"))
            {
                FirmwareUpgradeData device = Host.Device("127.0.0.12", "Mini8");

                // The device image starts with 2.04 while the ini says 2.05, so the version read
                // back after the upgrade disagrees with the package.
                Assert.False(Upgrade(device, Host.Package("Mini8", "2.05", "2.04")));
                Assert.Contains("**** Upgrade was unsuccessful ****", device.LogItems);
                Assert.Contains("Device reports version 2.04 but the upgrade file's version is 2.05", device.LogItems);
            }
        }

        [Fact]
        public void WrongPassCodeStopsAtConfigurationMode()
        {
            using (StandInDevice standIn = new StandInDevice("127.0.0.13", "Mini8"))
            {
                FirmwareUpgradeData device = Host.Device("127.0.0.13", "Mini8");
                // Differs from the 1234 that Host.Device sets, so the request for configuration
                // mode is expected to be refused.
                device.PassCode = "4321";

                Assert.False(Upgrade(device, Host.Package("Mini8", "2.05")));
                Assert.Contains("Unable to put Unconfigured Device Type into Configuration Mode", device.LogItems);
                // Operator mode and the old firmware show that a refused pass code leaves the
                // device untouched.
                Assert.Equal(StandInDevice.OperatorMode, standIn["Instrument.Mode"]);
                Assert.Equal("2.00", standIn.FirmwareVersion);
            }
        }
    }
}
