using DotNetty.Buffers;

namespace DRAVEVIA.CIU.Common
{
    public static class ByteUtils
    {
        /// <summary>
        /// Dumps the readable bytes without moving the reader index; None gives an empty string.
        /// </summary>
        public static string HexDump(this IByteBuffer buffer, HexDumpType type)
        {
            if (type == HexDumpType.Hex)
            {
                return ByteBufferUtil.HexDump(buffer);
            }

            return string.Empty;
        }

        public static string HexDump(this byte[] bytes)
        {
            return ByteBufferUtil.HexDump(bytes);
        }
    }
}
