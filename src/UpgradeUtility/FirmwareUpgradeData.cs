/*
 * Carries one device's entries, chosen files and configuration choice through the upgrade, and
 * collects the log text shown for that device.
 */
namespace Evritor.UpgradeUtility
{
    /// <summary>
    /// One device to upgrade, with what the user entered for it and the log shown for it.
    /// </summary>
    public class FirmwareUpgradeData
    {
        public DeviceInfo DeviceInfo { get; set; } = new DeviceInfo();
        public string PassCode { get; set; } = string.Empty;
        public string NewCommsConfigPassword { get; set; } = string.Empty;
        public string LogItems { get; set; } = string.Empty;
        public string firmwareupfFilePath { get; set; } = string.Empty;
        public string bootupfFilePath { get; set; } = string.Empty;
        public ConfigOptions ConfigOptions { get; set; } = ConfigOptions.CC_ORIGINALCONFIGURATION;
        public string CloneFile { get; set; } = string.Empty;
        public bool RetainDeviceCommsParameter { get; set; }

        public void AppendLogItems(string logItem)
        {
            // Each item becomes one line, and the text only grows.
            LogItems += logItem + "\n";
        }

        public bool IsInFirmwareUpgradeMode()
        {
            // An exact, case-sensitive match against the marker such a device reports in place of
            // a version.
            return DeviceInfo.FW == "FW_UPGRADE";
        }
    }
}
