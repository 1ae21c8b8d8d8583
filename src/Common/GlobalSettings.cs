namespace DRAVEVIA.CIU.Common
{
    public static class GlobalSettings
    {
        public static AppSettings AppSettings { get; set; } = new AppSettings();

        /// <summary>
        /// Shortest gap in milliseconds between a dropped TCP client link and its reconnect.
        /// </summary>
        public static int MinTcpClientReconnectInterval { get; set; } = 1000;
    }
}
