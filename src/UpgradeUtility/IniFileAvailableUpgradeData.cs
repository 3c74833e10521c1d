namespace Evritor.UpgradeUtility
{
    /// <summary>
    /// The contents of a UPF package's ini file.
    /// </summary>
    public class IniFileAvailableUpgradeData
    {
        public string DeviceType { get; set; } = string.Empty;
        public string AvailableVersion { get; set; } = string.Empty;
        public string DeviceVersion { get; set; } = string.Empty;
        public string IDMname { get; set; } = string.Empty;
        public string FirmwareFile { get; set; } = string.Empty;
        public string DeviceFile { get; set; } = string.Empty;

        /// <summary>
        /// SHA-256 of the image files, firmware then device, as hex.
        /// </summary>
        public string Signature { get; set; } = string.Empty;
    }
}
