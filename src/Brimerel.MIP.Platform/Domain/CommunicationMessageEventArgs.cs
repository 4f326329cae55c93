using System;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// Carries one message exchanged with a device.
    /// </summary>
    public class CommunicationMessageEventArgs : EventArgs
    {
        /// <summary>
        /// The message text.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// What kind of message this is.
        /// </summary>
        public CommunicationMessageType Type { get; set; }
    }
}
