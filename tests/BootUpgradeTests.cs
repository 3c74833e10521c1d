using System.ComponentModel;
using System.IO;
using Evritor.UpgradePluginContract;
using Evritor.UpgradeUtility;
using Stubs;
using Xunit;

namespace UpgradePluginContract.Tests
{
    public class BootUpgradeTests
    {
        /// <summary>
        /// Nested subclass that calls ResetDeviceUsingHTTP directly, once InitializeCommonVariables
        /// has been given the device, worker, ui and settings.
        /// </summary>
        private class ResetPlugin : IBootUpgradePlugin
        {
            public bool Reset(FirmwareUpgradeData device, BackgroundWorker worker, UIFirmwareupgradedata ui)
            {
                InitializeCommonVariables(device, worker, ui, Host.Settings());
                return ResetDeviceUsingHTTP("Boot Upgrade Step 2", 37);
            }
        }

        private static bool BootUpgrade(FirmwareUpgradeData device, string bootPackage)
        {
            return Host.Run((worker, ui) => new IBootUpgradePlugin().Perform_BootUpgrade(device, worker, ui, bootPackage, Path.Combine(Host.Samples, "firmware-upf"), Host.Settings()));
        }

        [Fact]
        public void BootUpgradeBringsTheDeviceToTheBootFirmwareAndDeviceVersionsOfThePackages()
        {
            using (StandInDevice standIn = new StandInDevice("127.0.0.21", "EPack"))
            {
                FirmwareUpgradeData device = Host.Device("127.0.0.21", "EPack");

                Assert.True(BootUpgrade(device, Path.Combine(Host.Samples, "boot-upf")), device.LogItems);

                Assert.Equal("1.01", standIn.BootVersion);
                Assert.Equal("2.01", standIn.FirmwareVersion);
                Assert.Equal("2.01", standIn.DeviceVersion);
                Assert.Equal(new ushort[] { 21, 5, 250, 25, 300 }, Host.Configuration(standIn));
            }
        }

        [Fact]
        public void BootPackageWithoutItsBootImageFailsTheUpgrade()
        {
            using (StandInDevice standIn = new StandInDevice("127.0.0.24", "EPack"))
            {
                string bootPackage = Host.CopyOf(Path.Combine(Host.Samples, "boot-upf"));
                // Only the boot image goes, so the failure must be logged at step 2 with no boot
                // image taken.
                File.Delete(Path.Combine(bootPackage, "boot.upg"));
                FirmwareUpgradeData device = Host.Device("127.0.0.24", "EPack");

                Assert.False(BootUpgrade(device, bootPackage));

                Assert.Contains("Boot Upgrade Step 2: Boot Upgrade: Upgrade unsuccessful", device.LogItems);
                Assert.Equal("1.00", standIn.BootVersion);
            }
        }

        [Fact]
        public void ResetThatTheDeviceDoesNotTakeIsReportedUnsuccessful()
        {
            using (StandInDevice standIn = new StandInDevice("127.0.0.23", "Mini8"))
            {
                FirmwareUpgradeData device = Host.Device("127.0.0.23", "Mini8");

                Assert.False(Host.Run((worker, ui) => new ResetPlugin().Reset(device, worker, ui)));
            }
        }

        [Fact]
        public void BootPackageForAnotherDeviceTypeIsRefusedBeforeAnyImageIsSent()
        {
            using (StandInDevice standIn = new StandInDevice("127.0.0.22", "EPack"))
            {
                string bootPackage = Host.CopyOf(Path.Combine(Host.Samples, "boot-upf"));
                string ini = Path.Combine(bootPackage, "EPackBoot.ini");
                File.WriteAllText(ini, File.ReadAllText(ini).Replace("DeviceType=EPack", "DeviceType=Mini8"));
                FirmwareUpgradeData device = Host.Device("127.0.0.22", "EPack");

                Assert.False(BootUpgrade(device, bootPackage));

                Assert.Contains("Incompatible upgrade: The upgrade file is for device type Mini8", device.LogItems);
                Assert.Equal("1.00", standIn.BootVersion);
                Assert.Equal("2.00", standIn.FirmwareVersion);
                Assert.Equal(StandInDevice.QuickStart, standIn["Access.Goto"]);
            }
        }
    }
}
