/*
 * Repeats a call that returns an IntPtr, sleeping between attempts, until a test on the result
 * passes or the retries run out. The two public entry points differ only in that test.
 * OnExpectedValue stops once the result differs from the given value, and UntilExpectedValue stops
 * once the result equals it. The last result is returned either way, so callers must check it
 * themselves.
 */
using System;
using System.Linq;
using System.Threading;
using TELVIRIX.CommonLib;

namespace TELVIRIX.Core.Common
{
    internal static class Retry
    {
        public const int DefaultRetryCount = 2;
        public const int DefaultDelayInSeconds = 1;

        public static IntPtr OnExpectedValue(Func<IntPtr> function, IntPtr expectedValue, int retryCount = DefaultRetryCount, int delayInSeconds = DefaultDelayInSeconds)
        {
            return GenericRetry(function, NotContain, "Function has returned an expected value, retrying", retryCount, delayInSeconds, expectedValue);
        }

        public static IntPtr UntilExpectedValue(Func<IntPtr> function, IntPtr expectedValue, int retryCount = DefaultRetryCount, int delayInSeconds = DefaultDelayInSeconds)
        {
            return GenericRetry(function, Contains, "Function has returned an unexpected value, retrying", retryCount, delayInSeconds, expectedValue);
        }

        private static IntPtr GenericRetry(Func<IntPtr> function, Func<IntPtr[], IntPtr, bool> retryCondition, string failMessage, int retryCount, int delayInSeconds, params IntPtr[] expected)
        {
            IntPtr result = function.Invoke();
            // A true retryCondition means the result is acceptable and retrying stops.
            if (retryCondition(expected, result))
            {
                return result;
            }

            Logger.Verbose(failMessage);
            // The first call is not counted. With the defaults of 2 retries and 1 second there are
            // at most 3 calls and 2 seconds of sleep. A retryCount of zero or less gives a single
            // call.
            for (var i = 1; i <= retryCount; i++)
            {
                Logger.Verbose($"Retrying in {delayInSeconds}s. ({i}/{retryCount})");
                Thread.Sleep(delayInSeconds * 1000);

                result = function.Invoke();
                if (retryCondition(expected, result))
                {
                    return result;
                }
            }

            return result;
        }

        private static bool Contains(IntPtr[] expected, IntPtr result)
        {
            return expected.Contains(result);
        }

        private static bool NotContain(IntPtr[] expected, IntPtr result)
        {
            return !expected.Contains(result);
        }
    }
}
