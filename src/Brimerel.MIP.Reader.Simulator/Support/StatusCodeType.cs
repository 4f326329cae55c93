namespace Brimerel.MIP.Reader.Simulator.Support
{
    /// <summary>
    /// How a status code behaves once it is reported.
    /// </summary>
    public enum StatusCodeType
    {
        /// <summary>
        /// Not an error.
        /// </summary>
        NoError,

        /// <summary>
        /// Reported once, then dropped.
        /// </summary>
        Warning,

        /// <summary>
        /// Stays until the errors are acknowledged.
        /// </summary>
        Permanent
    }
}
