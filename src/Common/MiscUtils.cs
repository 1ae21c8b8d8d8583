using System;

namespace DRAVEVIA.CIU.Common
{
    public static class MiscUtils
    {
        /// <summary>
        /// Idle times are given in seconds; 0 gives TimeSpan.Zero, which turns that idle check off.
        /// </summary>
        public static TimeSpan ToTimeSpan(this int seconds)
        {
            return TimeSpan.FromSeconds(seconds);
        }
    }
}
