using System;
using TELVIRIX.CommonLib;
using TELVIRIX.CommonLib.Extensions;
using Xunit;

namespace TELVIRIX.Core.Tests
{
    public class ReturnCodeTests
    {
        [Theory]
        [InlineData(ReturnCode.OK, false)]
        [InlineData(ReturnCode.USING_OFFLINE_DATA, false)]
        [InlineData(ReturnCode.GAME_NOT_DETECTED, false)]
        [InlineData(ReturnCode.SETTINGS_IDENTICAL, false)]
        [InlineData(ReturnCode.NO_SETTINGS_TO_RESTORE, false)]
        [InlineData(ReturnCode.IGT_GENERIC_ALREADY_ENABLED, false)]
        [InlineData(ReturnCode.UNKNOWN_ERROR, true)]
        [InlineData(ReturnCode.ASSEMBLY_LOAD_ERROR, true)]
        [InlineData(ReturnCode.API_NO_CONTENT, true)]
        [InlineData(ReturnCode.API_CONNECTION_ERROR, true)]
        [InlineData(ReturnCode.MISSING_CACHE_LOCATION_PATH, true)]
        [InlineData(ReturnCode.SETTINGS_NOT_OPTIMIZED, true)]
        [InlineData(ReturnCode.IGT_NOT_ENABLED, true)]
        public void IsError_follows_the_bands_of_each_component(ReturnCode code, bool error)
        {
            Assert.Equal(error, ((IntPtr)code).IsError());
            Assert.Equal(!error, ((IntPtr)code).IsOk());
            Assert.True(((IntPtr)code).Is(code));
            Assert.True(((IntPtr)code).IsNot(ReturnCode.DB_NO_CONTENT));
        }
    }
}
