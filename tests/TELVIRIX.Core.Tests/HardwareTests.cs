/*
 * Checks hardware detection and display queries against WMI data read from the JSON file named by
 * ManagementObjectSearcher.DataFileVariable; UseWmiData swaps in a test's own content. It covers
 * the platform id that TELVIRIXManager works out when given no simulated id, and the numeric
 * ordering of driver versions. It also covers how DriverFilteringVerification clears module flags
 * whose driver bounds fail, and the resolution and refresh rate taken from display modes.
 */
using System;
using System.IO;
using System.Management;
using TELVIRIX.CommonLib;
using TELVIRIX.Core.Data.Database.Models;
using TELVIRIX.Core.TELVIRIX;
using TELVIRIX.Core.WIN32;
using Xunit;
using static TELVIRIX.Core.Tests.Sandbox;

namespace TELVIRIX.Core.Tests
{
    public class HardwareTests : IDisposable
    {
        private readonly Sandbox _sandbox = new Sandbox();

        /// <summary>
        /// Writes the JSON into the sandbox and points the variable at it. The variable is set for
        /// the whole process, so the change outlives this call.
        /// </summary>
        private void UseWmiData(string json)
        {
            string path = Path.Combine(_sandbox.StorageDir, "wmi.json");
            Directory.CreateDirectory(_sandbox.StorageDir);
            File.WriteAllText(path, json);
            Environment.SetEnvironmentVariable(ManagementObjectSearcher.DataFileVariable, path);
        }

        [Fact]
        public void The_platform_id_is_the_processor_and_the_enabled_discrete_controller()
        {
            // With simulatedPlatformId null the constructor works the id out from the WMI data,
            // and the default data yields PlatformId.
            var configuration = _sandbox.Configuration(simulatedPlatformId: null);
            new TELVIRIXManager(configuration);
            Assert.Equal(PlatformId, configuration.PlatformId);

            UseWmiData(@"{ ""Win32_VideoController"": [ { ""Name"": ""GPU"", ""DriverVersion"": ""31.0.15.3623"", ""PNPDeviceID"": ""PCI\\VEN_10DE&DEV_1F06"" } ] }");
            // With data that holds only one video controller, construction throws a plain
            // Exception.
            var exception = Assert.Throws<Exception>(() => new TELVIRIXManager(_sandbox.Configuration(simulatedPlatformId: null)));
            Assert.Equal("Unable to detect hardware", exception.Message);
        }

        /// <summary>
        /// Parts are compared as numbers. In the first case the third part decides, 101 &gt; 15,
        /// although "101" sorts before "15" as text. Equal strings give 0, and in the last case 30
        /// &lt; 31 in the first part decides.
        /// </summary>
        [Theory]
        [InlineData("31.0.101.4502", "31.0.15.3623", 1)]
        [InlineData("31.0.15.3623", "31.0.15.3623", 0)]
        [InlineData("30.9.999.9999", "31.0.0.0", -1)]
        public void CompareDrivers_orders_the_four_parts_as_numbers(string first, string second, int sign)
        {
            Assert.Equal(sign, Math.Sign(VideoController.CompareDrivers(first, second)));
        }

        [Fact]
        public void DriverFilteringVerification_keeps_modules_whose_bounds_hold_and_zeroes_the_others()
        {
            // All four flags start at 1 with the given bounds; a null bound does not restrict that
            // side.
            TelvirixIGTModule Module(string min, string max) => new TelvirixIGTModule { Generic = 1, Profiled = 1, dGeneric = 1, dProfiled = 1, DriverVersionMin = min, DriverVersionMax = max };

            var both = Module("31.0.0.0", "31.0.999.0");
            // Both drivers lie within the bounds, so no flag changes, yet the code is still
            // IGT_PROFILE_IS_NOT_DETECTED.
            AssertCode(ReturnCode.IGT_PROFILE_IS_NOT_DETECTED, TELVIRIXManager.DriverFilteringVerification(ref both));
            Assert.Equal((1, 1, 1, 1), (both.Generic, both.Profiled, both.dGeneric, both.dProfiled));

            // The integrated driver (31.0.101.4502) is new enough, the discrete one (31.0.15.3623) is not
            var integrated = Module("31.0.100.0", null);
            // Only dGeneric and dProfiled drop to 0, so they follow the discrete driver and the
            // other two follow the integrated one.
            AssertCode(ReturnCode.IGT_PROFILE_IS_NOT_DETECTED, TELVIRIXManager.DriverFilteringVerification(ref integrated));
            Assert.Equal((1, 1, 0, 0), (integrated.Generic, integrated.Profiled, integrated.dGeneric, integrated.dProfiled));

            var none = Module(null, "30.0.0.0");
            AssertCode(ReturnCode.IGT_DRIVER_REQUIREMENTS_NOT_MET, TELVIRIXManager.DriverFilteringVerification(ref none));
            Assert.Equal((0, 0, 0, 0), (none.Generic, none.Profiled, none.dGeneric, none.dProfiled));
        }

        [Fact]
        public void The_maximum_resolution_and_refresh_rate_come_from_the_display_modes()
        {
            // The default data gives a largest mode of 2560x1440 and 144 Hz.
            Assert.Equal((2560, 1440), (SystemInfo.GetPrimaryDisplayData().MaxSupportedResolution.Width, SystemInfo.GetPrimaryDisplayData().MaxSupportedResolution.Height));
            Assert.Equal(144, SystemInfo.GetMaxSupportedRefreshRate());

            // Empty JSON has no display modes, and the width then falls back to 1920.
            UseWmiData("{}");
            Assert.Equal(1920, SystemInfo.GetPrimaryDisplayData().MaxSupportedResolution.Width);
        }

        public void Dispose() => _sandbox.Dispose();
    }
}
