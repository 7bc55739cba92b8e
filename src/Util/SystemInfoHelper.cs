/*
 * Returns an OS version string, preferring the Version of the first Win32_OperatingSystem WMI
 * result, formatted as Windows NT plus that version on NT platforms. No result, an empty version,
 * a non-NT platform or any exception falls back to Environment.OSVersion.ToString().
 */
using System;
using System.Linq;
using System.Management;

namespace Sylalix.Desktop.Host.Util
{
    public class SystemInfoHelper
    {
        public static string GetOSVersion()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
                using (var results = searcher.Get())
                {
                    var version = results.Cast<ManagementObject>().FirstOrDefault()?.Properties["Version"].Value.ToString();

                    if ((Environment.OSVersion.Platform == PlatformID.Win32NT) && (!string.IsNullOrEmpty(version)))
                    {
                        return $"Windows NT {version}";
                    }
                }
            }
            catch
            {
            }

            return Environment.OSVersion.ToString();
        }
    }
}
