using System;
using System.Windows;

namespace Evritor.UpgradeUtility
{
    /// <summary>
    /// Works out the upgrade steps from a package's versions against the device's version.
    /// </summary>
    public class HandleUpgradeOptions
    {
        private readonly UnPackAndVerifyUpgrades _versionFormatter = new UnPackAndVerifyUpgrades();

        /// <summary>
        /// The firmware part is sent whenever the package holds it; the device part when its
        /// version differs from the device's, or the device's version is unknown (FW_UPGRADE).
        /// </summary>
        public UpgradeOptions UpdateUpgradeOptions(IniFileAvailableUpgradeData iniFileData, string deviceVersion)
        {
            if (iniFileData == null)
            {
                return null;
            }
            int comparison = CompareVersions(iniFileData.DeviceVersion, deviceVersion);
            return new UpgradeOptions
            {
                FirmwareUpgradeRqd = iniFileData.FirmwareFile != string.Empty,
                DeviceUpgradeRqd = iniFileData.DeviceFile != string.Empty && comparison > 0,
                DeviceDowngrade = iniFileData.DeviceFile != string.Empty && comparison < 0
            };
        }

        public bool CheckIfTheUpgradeIsSuccessful(string deviceVersion, string packageDeviceVersion, ref string deviceStatusDetail)
        {
            string formattedDeviceVersion = _versionFormatter.GetFormattedMajorMinorVersion(deviceVersion);
            string formattedPackageVersion = _versionFormatter.GetFormattedMajorMinorVersion(packageDeviceVersion);
            if (formattedDeviceVersion != string.Empty && formattedDeviceVersion == formattedPackageVersion)
            {
                return true;
            }
            deviceStatusDetail = "Device reports version " + deviceVersion + " but the upgrade file's version is " + packageDeviceVersion;
            return false;
        }

        /// <summary>
        /// Shows in the device's log what the package still offers it.
        /// </summary>
        public void UpdateUIwithUpgradeOptionsData(string packageDeviceVersion, FirmwareUpgradeData firmwareUpgradeData)
        {
            int comparison = CompareVersions(packageDeviceVersion, firmwareUpgradeData.DeviceInfo.FW);
            string upgradeOptions = comparison > 0 ? "upgrade to " + packageDeviceVersion + " available"
                : comparison < 0 ? "downgrade to " + packageDeviceVersion + " available"
                : "up to date at " + packageDeviceVersion;
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                firmwareUpgradeData.AppendLogItems("Upgrade options for " + firmwareUpgradeData.DeviceInfo.IP + ": " + upgradeOptions);
            }));
        }

        /// <summary>
        /// Compares major.minor versions; a device version that is not one (FW_UPGRADE) counts as
        /// older than any package.
        /// </summary>
        private int CompareVersions(string packageVersion, string deviceVersion)
        {
            Version package;
            Version device;
            if (!Version.TryParse(_versionFormatter.GetFormattedMajorMinorVersion(packageVersion), out package))
            {
                return 0;
            }
            if (!Version.TryParse(_versionFormatter.GetFormattedMajorMinorVersion(deviceVersion), out device))
            {
                return 1;
            }
            return package.CompareTo(device);
        }
    }
}
