using System;

namespace DRAVEVIA.CIU.Common
{
    /// <summary>
    /// Thrown when a channel's handler or client fails to handle a message.
    /// </summary>
    public class ChannelHandlerException : Exception
    {
        public ChannelHandlerException(string message) : base(message)
        {
        }

        public ChannelHandlerException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
