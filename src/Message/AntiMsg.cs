using DotNetty.Buffers;

namespace DRAVEVIA.CIU.Message
{
    /// <summary>
    /// Anti message; its length field counts only the body.
    /// </summary>
    public class AntiMsg : FrameMsg
    {
        protected override int FrameLength => Body.Length;

        public static AntiMsg Create(IByteBuffer frame)
        {
            return Read(new AntiMsg(), frame);
        }
    }
}
