namespace Evritor.UpgradeUtility
{
    /// <summary>
    /// What happens to the device's configuration: the original one restored from the clone file
    /// saved before the upgrade, or a new one loaded from the user's clone file.
    /// </summary>
    public enum ConfigOptions
    {
        NotValid,
        CC_ORIGINALCONFIGURATION,
        CC_NEWCONFIGURATION,
        SettingsAndCalibrationOnly
    }
}
