using System;

namespace Brimerel.MIP.Reader.Simulator.Support
{
    /// <summary>
    /// Thrown when the device's own state is broken; the command ends with an internal error.
    /// </summary>
    public class CriticalDeviceException : Exception
    {
        public CriticalDeviceException(string message)
            : base(message)
        {
        }
    }
}
