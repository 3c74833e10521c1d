namespace Evritor.UpgradeUtility
{
    /// <summary>
    /// The user's settings for clone files.
    /// </summary>
    public class UserConfigSettings
    {
        /// <summary>
        /// Folder the clone files are saved in, ending with a path separator.
        /// </summary>
        public string CloneFileSavePath { get; set; } = string.Empty;
        public bool IsTheSavedCloneFileCanBeLoaded { get; set; } = true;
        public bool RetainCloneFileAfterUpgrade { get; set; } = true;
        public bool RetainSavedCloneFile { get; set; } = true;
    }
}
