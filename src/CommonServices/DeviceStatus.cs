namespace Evritor.CommonServices
{
    /// <summary>
    /// The status a device reports over HTTP, or the fact that its answer could not be read.
    /// </summary>
    public class DeviceStatus
    {
        public class DeviceParts
        {
            public string firmware { get; set; }
            public string device { get; set; }
            public string boot { get; set; }
        }

        public string mode { get; set; }
        public DeviceParts version { get; set; }
        public DeviceParts status { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool ReturnedInvalidData { get; set; }
    }
}
