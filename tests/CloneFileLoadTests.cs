using System.IO;
using Evritor.UpgradePluginContract;
using Evritor.UpgradeUtility;
using Stubs;
using Xunit;

namespace UpgradePluginContract.Tests
{
    public class CloneFileLoadTests
    {
        /// <summary>
        /// The plugin is passed in rather than made here so that a test can ask the same object
        /// about the load afterwards, as the read-only test does.
        /// </summary>
        private static FirmwareUpgradeData CloneLoad(string ip, string cloneFile, ConfigOptions configOptions, bool retainComms, IFirmwareUpgradePlugin plugin, out bool result)
        {
            FirmwareUpgradeData device = Host.Device(ip, "Mini8");
            device.ConfigOptions = configOptions;
            device.CloneFile = cloneFile;
            device.RetainDeviceCommsParameter = retainComms;
            result = Host.Run((worker, ui) => plugin.Perform_CloneFileLoad(device, worker, ui, Host.Settings()));
            return device;
        }

        [Fact]
        public void CloneFileLoadSetsTheFilesConfigurationAndKeepsTheDevicesComms()
        {
            using (StandInDevice standIn = new StandInDevice("127.0.0.31", "Mini8"))
            {
                bool result;
                FirmwareUpgradeData device = CloneLoad("127.0.0.31", Path.Combine(Host.Samples, "sample.uic"), ConfigOptions.CC_NEWCONFIGURATION, true, new IFirmwareUpgradePlugin(), out result);

                Assert.True(result, device.LogItems);
                Assert.Equal(new ushort[] { 180, 40, 220 }, new[] { standIn["Loop.Setpoint"], standIn["Loop.ProportionalBand"], standIn["Alarm.Threshold"] });
                Assert.Equal(new ushort[] { 31, 5 }, new[] { standIn["Comms.UnitId"], standIn["Comms.Timeout"] });
                Assert.Equal(StandInDevice.OperatorMode, standIn["Instrument.Mode"]);
            }
        }

        [Fact]
        public void CloneFileLoadRefusesAnEmptyPathAMissingFileAndAnInvalidConfigOption()
        {
            bool result;
            FirmwareUpgradeData device = CloneLoad("127.0.0.1", "", ConfigOptions.CC_NEWCONFIGURATION, true, new IFirmwareUpgradePlugin(), out result);
            Assert.False(result);
            Assert.Contains("**** Clone file path is Empty.  Please configure valid clone File ****", device.LogItems);

            device = CloneLoad("127.0.0.1", Path.Combine(Host.Folder(), "missing.uic"), ConfigOptions.CC_NEWCONFIGURATION, true, new IFirmwareUpgradePlugin(), out result);
            Assert.False(result);
            Assert.Contains("**** Clone file does not exist.  Please configure valid clone File ****", device.LogItems);

            device = CloneLoad("127.0.0.1", Path.Combine(Host.Samples, "sample.uic"), ConfigOptions.NotValid, true, new IFirmwareUpgradePlugin(), out result);
            Assert.False(result);
            Assert.Contains("**** Config Option is not valid.  Please select 'UploadNewConfig' to load clone file ****", device.LogItems);
        }

        [Fact]
        public void ReadOnlyParameterInTheFileLoadsTheRestAndAsksForAManualCheck()
        {
            using (StandInDevice standIn = new StandInDevice("127.0.0.32", "Mini8"))
            {
                string cloneFile = Path.Combine(Host.Folder(), "readonly.uic");
                File.WriteAllText(cloneFile, "Loop.Setpoint=111\nInstrument.Version=105\nAlarm.Threshold=222\n");
                IFirmwareUpgradePlugin plugin = new IFirmwareUpgradePlugin();
                bool result;
                FirmwareUpgradeData device = CloneLoad("127.0.0.32", cloneFile, ConfigOptions.CC_NEWCONFIGURATION, false, plugin, out result);

                Assert.True(result, device.LogItems);
                Assert.True(plugin.UserNeedsToManuallyCheckCloneRestoreReport());
                Assert.Equal(new ushort[] { 111, 222 }, new[] { standIn["Loop.Setpoint"], standIn["Alarm.Threshold"] });
                Assert.Contains("Clone restore: the device refused Instrument.Version=105", device.LogItems);
            }
        }
    }
}
