/*
 * Drives whole upgrades down the plugin's less common paths: a device in QuickStart or quick code,
 * a plugin subclass that asks to leave the device uninitialised, and a device that starts in
 * firmware upgrade mode and must be configured from a clone file saved earlier. Each test starts a
 * StandInDevice, runs Perform_FirmwareUpgrade on Host.Run, and then reads registers such as
 * Access.Goto and the device version back.
 */
using System.IO;
using Evritor.UpgradePluginContract;
using Evritor.UpgradeUtility;
using Stubs;
using Xunit;

namespace UpgradePluginContract.Tests
{
    public class UpgradeBranchTests
    {
        /// <summary>
        /// Reports that the device may be left uninitialised at the end of the upgrade, which sends
        /// the upgrade down the QuickCode ending.
        /// </summary>
        private class LeaveUninitialisedPlugin : IFirmwareUpgradePlugin
        {
            protected override bool DeviceSupports_LeaveDeviceInUninitialisedStateAtEndOfUpgrade()
            {
                return true;
            }
        }

        private static bool Upgrade(IFirmwareUpgradePlugin plugin, FirmwareUpgradeData device, string package, UserConfigSettings settings)
        {
            // Unlike the helper in FirmwareUpgradeTests, this one takes the plugin and the
            // settings as arguments, so a test can supply a subclass or a clone folder it filled
            // beforehand.
            return Host.Run((worker, ui) => plugin.Perform_FirmwareUpgrade(device, package, worker, ui, settings));
        }

        [Fact]
        public void UpgradeOfAQuickStartDeviceSucceedsAndLeavesItOutOfQuickStart()
        {
            using (StandInDevice standIn = new StandInDevice("127.0.0.41", "EPack"))
            {
                FirmwareUpgradeData device = Host.Device("127.0.0.41", "EPack");

                // Uses the sample firmware-upf package; the check below expects version 2.01 from
                // it.
                Assert.True(Upgrade(new IFirmwareUpgradePlugin(), device, Path.Combine(Host.Samples, "firmware-upf"), Host.Settings()), device.LogItems);

                // The log line shows that the plugin found the device in QuickStart and asked it
                // to leave. Access.Goto at 0 confirms that it left.
                Assert.Contains("currently in QuickStart Mode.  Requesting", device.LogItems);
                Assert.Equal(0, standIn["Access.Goto"]);
                Assert.Equal("2.01", standIn.DeviceVersion);
            }
        }

        [Fact]
        public void UpgradeOfAnEPC2000InQuickCodeTakesItOutOfQuickCode()
        {
            using (StandInDevice standIn = new StandInDevice("127.0.0.44", "EPC2000"))
            {
                FirmwareUpgradeData device = Host.Device("127.0.0.44", "EPC2000");

                Assert.True(Upgrade(new IFirmwareUpgradePlugin(), device, Host.Package("EPC2000", "2.05"), Host.Settings()), device.LogItems);

                Assert.Equal(0, standIn["Access.Goto"]);
                Assert.Equal("2.05", standIn.DeviceVersion);
            }
        }

        [Fact]
        public void PluginThatLeavesTheDeviceUninitialisedEndsWithItInQuickCode()
        {
            using (StandInDevice standIn = new StandInDevice("127.0.0.42", "EPack"))
            {
                FirmwareUpgradeData device = Host.Device("127.0.0.42", "EPack");

                Assert.True(Upgrade(new LeaveUninitialisedPlugin(), device, Path.Combine(Host.Samples, "firmware-upf"), Host.Settings()), device.LogItems);

                Assert.Contains("Leaving Unconfigured Device Type in QuickCode mode", device.LogItems);
                // Access.Goto ends at StandInDevice.QuickStart instead of the 0 the other tests in
                // this class expect.
                Assert.Equal(StandInDevice.QuickStart, standIn["Access.Goto"]);
            }
        }

        [Fact]
        public void DeviceLeftInFirmwareUpgradeModeIsUpgradedAndGetsTheEarlierSavedCloneFile()
        {
            using (StandInDevice standIn = new StandInDevice("127.0.0.43", "Mini8", true))
            {
                UserConfigSettings settings = Host.Settings();
                File.WriteAllText(settings.CloneFileSavePath + "Clone-" + standIn.MacAddress + ".uic", "Comms.UnitId=43\nComms.Timeout=7\nLoop.Setpoint=77\nLoop.ProportionalBand=12\nAlarm.Threshold=130\n");
                // FW_UPGRADE in place of a version marks the record as a device in firmware
                // upgrade mode.
                FirmwareUpgradeData device = Host.Device("127.0.0.43", "Mini8", "FW_UPGRADE");

                Assert.True(Upgrade(new IFirmwareUpgradePlugin(), device, Host.Package("Mini8", "2.05"), settings), device.LogItems);

                Assert.Equal("2.05", standIn.DeviceVersion);
                Assert.Equal(new ushort[] { 43, 7, 77, 12, 130 }, Host.Configuration(standIn));
            }
        }
    }
}
