namespace Brimerel.MIP.Reader.Simulator.Support
{
    /// <summary>
    /// What the device says about itself.
    /// </summary>
    public class DeviceInfo
    {
        public string DeviceName { get; set; }

        public string EmbeddedSoftwareVersion { get; set; }

        public string SerialNumber { get; set; }
    }
}
