using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace TELVIRIX.Core.WIN32
{
    internal class VideoController
    {
        private const string IntelVendorId = "8086";

        public string Name { get; }
        public string DriverVersion { get; }
        public string DeviceId { get; }
        public long AdapterRAM { get; }

        /// <summary>
        /// Controllers of other vendors than Intel are discrete cards
        /// </summary>
        public bool Discrete { get; }

        /// <summary>
        /// WMI reports error code 0 for a device that is working
        /// </summary>
        public bool Enabled { get; }

        public VideoController(string name, string driverVersion, string pnpDeviceId, long adapterRam, int configManagerErrorCode)
        {
            Name = name;
            DriverVersion = driverVersion ?? string.Empty;
            DeviceId = Regex.Match(pnpDeviceId ?? string.Empty, "DEV_([0-9A-F]{4})", RegexOptions.IgnoreCase).Groups[1].Value;
            AdapterRAM = adapterRam;
            Discrete = !Regex.IsMatch(pnpDeviceId ?? string.Empty, "VEN_" + IntelVendorId, RegexOptions.IgnoreCase);
            Enabled = configManagerErrorCode == 0;
        }

        /// <summary>
        /// Compares two driver versions (a.b.c.d) part by part
        /// </summary>
        /// <returns>Less than zero when <paramref name="first"/> is older, zero when equal, more than zero when newer</returns>
        public static int CompareDrivers(string first, string second)
        {
            var firstParts = first.Split('.').Select(long.Parse).ToArray();
            var secondParts = second.Split('.').Select(long.Parse).ToArray();
            for (int i = 0; i < Math.Min(firstParts.Length, secondParts.Length); i++)
            {
                if (firstParts[i] != secondParts[i])
                {
                    return firstParts[i].CompareTo(secondParts[i]);
                }
            }

            return firstParts.Length.CompareTo(secondParts.Length);
        }
    }
}
