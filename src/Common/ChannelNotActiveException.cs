using System;

namespace DRAVEVIA.CIU.Common
{
    /// <summary>
    /// Thrown when a message is sent on a channel that is not connected.
    /// </summary>
    public class ChannelNotActiveException : Exception
    {
        public ChannelNotActiveException(string message) : base(message)
        {
        }
    }
}
