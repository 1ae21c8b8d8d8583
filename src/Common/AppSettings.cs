namespace DRAVEVIA.CIU.Common
{
    public class AppSettings
    {
        /// <summary>
        /// Adds DotNetty's LoggingHandler to every channel pipeline.
        /// </summary>
        public bool EnableInternalLogger { get; set; }
    }
}
