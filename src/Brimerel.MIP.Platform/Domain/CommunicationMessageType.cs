namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// The kinds of message exchanged with a device.
    /// </summary>
    public enum CommunicationMessageType
    {
        /// <summary>
        /// Text that the device sent.
        /// </summary>
        Reply
    }
}
