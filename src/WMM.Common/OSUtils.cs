using System;

namespace WMM.Common
{
    /// <summary>
    /// Operating system facts read by the trackers.
    /// </summary>
    public static class OSUtils
    {
        /// <summary>
        /// True when the operating system is 64-bit, whether the process is 32- or 64-bit.
        /// </summary>
        public static bool IsWoW64
        {
            get
            {
                return Environment.Is64BitOperatingSystem;
            }
        }
    }
}
