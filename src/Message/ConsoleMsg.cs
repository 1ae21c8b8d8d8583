using System.Text;
using DotNetty.Buffers;

namespace DRAVEVIA.CIU.Message
{
    /// <summary>
    /// Console text, carried as ASCII with no framing.
    /// </summary>
    public class ConsoleMsg
    {
        public string Text { get; set; }

        public static ConsoleMsg Create(IByteBuffer input)
        {
            return new ConsoleMsg { Text = input.ReadString(input.ReadableBytes, Encoding.ASCII) };
        }

        public void Encode(IByteBuffer output)
        {
            output.WriteString(Text, Encoding.ASCII);
        }
    }
}
