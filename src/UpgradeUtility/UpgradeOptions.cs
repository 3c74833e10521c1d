namespace Evritor.UpgradeUtility
{
    /// <summary>
    /// The upgrade steps a package needs on a device.
    /// </summary>
    public class UpgradeOptions
    {
        public bool FirmwareUpgradeRqd { get; set; }
        public bool DeviceUpgradeRqd { get; set; }
        public bool DeviceDowngrade { get; set; }
    }
}
