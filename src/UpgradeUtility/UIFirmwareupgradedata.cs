namespace Evritor.UpgradeUtility
{
    /// <summary>
    /// What the host shows of the running upgrade: the last progress line and its percentage.
    /// </summary>
    public class UIFirmwareupgradedata
    {
        public string Progressinfo { get; set; }
        public int Percentage { get; set; }
    }
}
