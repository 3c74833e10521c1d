/*
 * Holds the address, identity and naming choices of one network device, and derives from them the
 * name other components use to reach it.
 */
namespace Evritor.UpgradeUtility
{
    /// <summary>
    /// A device as the host found it on the network.
    /// </summary>
    public class DeviceInfo
    {
        /// <summary>
        /// The name is stored without trailing dots. The getter adds one back only while
        /// EnableHostNameFQDN is set, so "dev01." reads as "dev01" with the flag off and "dev01."
        /// with it on. An empty name stays empty either way.
        /// </summary>
        private string _hostName = string.Empty;

        public string IP { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string FW { get; set; } = string.Empty;
        public int SlaveId { get; set; } = 1;
        public bool EnableHostNameFQDN { get; set; }
        public bool OPCServerShouldAlwaysUseIPAddress { get; set; }

        /// <summary>
        /// The host name, with a trailing '.' while EnableHostNameFQDN is set.
        /// </summary>
        public string HostName
        {
            get
            {
                if (string.IsNullOrEmpty(_hostName))
                {
                    return string.Empty;
                }
                return EnableHostNameFQDN ? _hostName + "." : _hostName;
            }
            set
            {
                _hostName = (value ?? string.Empty).TrimEnd('.');
            }
        }

        public string NetworkNameForOPCServer
        {
            get
            {
                // When this flag is set, the IP address is used even if a host name is known.
                return OPCServerShouldAlwaysUseIPAddress ? IP : HostName;
            }
        }

        public bool IsIPAddressSelfAssignedLinkLocal()
        {
            return IP != null && IP.StartsWith("169.254.");
        }
    }
}
