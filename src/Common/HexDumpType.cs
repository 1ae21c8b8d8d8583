namespace DRAVEVIA.CIU.Common
{
    /// <summary>
    /// How a codec writes the bytes it sends or receives into the log.
    /// </summary>
    public enum HexDumpType
    {
        None,
        Hex
    }
}
