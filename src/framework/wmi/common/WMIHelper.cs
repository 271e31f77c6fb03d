/*
 * Reads the operating system SKU number through a WMI query, giving 0 instead of an error.
 */
using System;
using System.Management;

namespace dradaria.agent.framework.wmi.common
{
    /// <summary>
    /// Queries Windows Management Instrumentation.
    /// </summary>
    public static class WMIHelper
    {
        /// <summary>
        /// Win32_OperatingSystem.OperatingSystemSKU, 0 when it can't be read.
        /// </summary>
        public static int GetOSSKU()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT OperatingSystemSKU FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject os in searcher.Get())
                    {
                        // Only the first row is used, and Convert turns the WMI unsigned value
                        // into an int. An empty result, or any exception such as WMI being
                        // unavailable, falls through to 0.
                        return Convert.ToInt32(os["OperatingSystemSKU"]);
                    }
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }
    }
}
