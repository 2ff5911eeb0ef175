using System;

namespace TELVIRIX.CommonLib.Extensions
{
    /// <summary>
    /// Checks of the IntPtr codes made from <see cref="ReturnCode"/>
    /// </summary>
    public static class ReturnCodeExtensions
    {
        /// <summary>
        /// Negative codes, and codes whose last three digits are 100 or more, are errors
        /// (x000 OK, x001-x099 results and warnings, x100 up errors).
        /// </summary>
        public static bool IsError(this IntPtr code)
        {
            long value = code.ToInt64();
            return value < 0 || value % 1000 >= 100;
        }

        public static bool IsOk(this IntPtr code) => !code.IsError();

        public static bool Is(this IntPtr code, ReturnCode returnCode) => code.ToInt64() == (long)returnCode;

        public static bool IsNot(this IntPtr code, ReturnCode returnCode) => !code.Is(returnCode);
    }
}
