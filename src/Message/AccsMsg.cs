using DotNetty.Buffers;

namespace DRAVEVIA.CIU.Message
{
    /// <summary>
    /// Accs message; its length field counts the whole frame.
    /// </summary>
    public class AccsMsg : FrameMsg
    {
        protected override int FrameLength => 6 + Body.Length;

        public static AccsMsg Create(IByteBuffer frame)
        {
            return Read(new AccsMsg(), frame);
        }
    }
}
