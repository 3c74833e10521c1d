using System;
using System.Windows;
using Evritor.CommonServices;

namespace Evritor.UpgradeUtility
{
    /// <summary>
    /// Decides whether a package may be applied to a device.
    /// </summary>
    public class EvritorDeviceUpgradeCompatibility
    {
        private readonly UnPackAndVerifyUpgrades _versionFormatter = new UnPackAndVerifyUpgrades();

        /// <summary>
        /// The package must be for the device's type, and both versions must be readable. A device
        /// reading FW_UPGRADE is accepted only where bAllowFirmwareUpgradeMode is set. A boot
        /// package carries no device version. On refusal the reason is put in compatibilityMessage
        /// and, with bReportErrors, in the log and the device's log items.
        /// </summary>
        public bool IstheDeviceVersionandUPFFileCompatible(FirmwareUpgradeData item, IniFileAvailableUpgradeData iniFileData, bool bIsBootFile, bool bAllowFirmwareUpgradeMode, ref string compatibilityMessage, ref bool bUPFRequiresExtendedLimits, bool bReportErrors)
        {
            string reason = null;
            if (iniFileData == null)
            {
                reason = "No upgrade file information available";
            }
            else if (!string.Equals(iniFileData.DeviceType, item.DeviceInfo.Type, StringComparison.OrdinalIgnoreCase))
            {
                reason = "The upgrade file is for device type " + iniFileData.DeviceType + " but the device at " + item.DeviceInfo.IP + " is of type " + item.DeviceInfo.Type;
            }
            else if (item.IsInFirmwareUpgradeMode())
            {
                if (!bAllowFirmwareUpgradeMode)
                {
                    reason = "The device at " + item.DeviceInfo.IP + " is in firmware upgrade mode";
                }
            }
            else if (_versionFormatter.GetFormattedMajorMinorVersion(item.DeviceInfo.FW) == string.Empty)
            {
                reason = "The device's version '" + item.DeviceInfo.FW + "' is not recognised";
            }

            if (reason == null && !bIsBootFile && iniFileData.DeviceVersion == string.Empty)
            {
                reason = "The upgrade file holds no device version";
            }

            if (reason == null)
            {
                return true;
            }

            compatibilityMessage = "Incompatible upgrade: " + reason;
            if (bReportErrors)
            {
                LogManager.WriteMessage(compatibilityMessage);
                string message = compatibilityMessage;
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    item.AppendLogItems(message);
                }));
            }
            return false;
        }
    }
}
