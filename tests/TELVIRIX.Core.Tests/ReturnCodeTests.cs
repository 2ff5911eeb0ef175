/*
 * Checks the IntPtr extensions on ReturnCode: IsError and IsOk are always opposites, OK and
 * USING_OFFLINE_DATA are not errors, the other listed codes are, and Is and IsNot compare with a
 * given code.
 */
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
        [InlineData(ReturnCode.UNKNOWN_ERROR, true)]
        [InlineData(ReturnCode.API_NO_CONTENT, true)]
        [InlineData(ReturnCode.MISSING_CACHE_LOCATION_PATH, true)]
        public void IsError_follows_the_bands_of_each_component(ReturnCode code, bool error)
        {
            Assert.Equal(error, ((IntPtr)code).IsError());
            Assert.Equal(!error, ((IntPtr)code).IsOk());
            Assert.True(((IntPtr)code).Is(code));
            Assert.True(((IntPtr)code).IsNot(ReturnCode.DB_NO_CONTENT));
        }
    }
}
