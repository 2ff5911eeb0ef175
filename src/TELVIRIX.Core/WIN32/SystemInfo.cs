/*
 * Reads hardware facts through WMI class queries. Query runs "SELECT * FROM" a class and copies
 * the rows into a list before the searcher and result collection are disposed. The public methods
 * then map those property sets into controllers, a processor, a display size or a refresh rate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Management;
using TELVIRIX.Core.TELVIRIX;

namespace TELVIRIX.Core.WIN32
{
    /// <summary>
    /// Hardware facts read through WMI
    /// </summary>
    internal static class SystemInfo
    {
        internal class DisplayData
        {
            public Size MaxSupportedResolution { get; set; }
        }

        public static List<VideoController> GetVideoControllersData()
        {
            // A missing AdapterRAM or ConfigManagerErrorCode becomes 0, so a controller without an
            // error code counts as enabled.
            return Query("Win32_VideoController").Select(s => new VideoController(
                s["Name"] as string,
                s["DriverVersion"] as string,
                s["PNPDeviceID"] as string,
                Convert.ToInt64(s["AdapterRAM"] ?? 0),
                Convert.ToInt32(s["ConfigManagerErrorCode"] ?? 0))).ToList();
        }

        public static Processor GetProcessorData()
        {
            // Only the first processor row is used, and no row gives null.
            var processor = Query("Win32_Processor").FirstOrDefault();
            return processor == null ? null : new Processor { ApiPlatformId = processor["ProcessorId"] as string };
        }

        /// <summary>
        /// Largest display mode of the video controllers, 1920x1080 when none is reported
        /// </summary>
        public static DisplayData GetPrimaryDisplayData()
        {
            // Orders the modes by pixel count, so 2560x1440 (3,686,400) comes before 1920x1200
            // (2,304,000). Equal counts keep query order.
            var modes = Query("CIM_VideoControllerResolution")
                .Select(s => new Size(Convert.ToInt32(s["HorizontalResolution"]), Convert.ToInt32(s["VerticalResolution"])))
                .OrderByDescending(s => s.Width * s.Height)
                .ToList();
            return new DisplayData
            {
                MaxSupportedResolution = modes.Any()
                    ? modes.First()
                    : new Size(int.Parse(TelvirixBaseConfig.DefaultResWidth), int.Parse(TelvirixBaseConfig.DefaultResHeight))
            };
        }

        public static int GetMaxSupportedRefreshRate()
        {
            // A row without RefreshRate counts as 0, and no rows at all give 0.
            return Query("CIM_VideoControllerResolution").Select(s => Convert.ToInt32(s["RefreshRate"])).DefaultIfEmpty(0).Max();
        }

        private static List<ManagementBaseObject> Query(string wmiClass)
        {
            using (var searcher = new ManagementObjectSearcher($"SELECT * FROM {wmiClass}"))
            using (var results = searcher.Get())
            {
                // ToList runs the enumeration while the collection is still open.
                return results.Cast<ManagementBaseObject>().ToList();
            }
        }
    }
}
