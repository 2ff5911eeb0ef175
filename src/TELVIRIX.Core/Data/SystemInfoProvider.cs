/*
 * Wraps the WMI reads of SystemInfo for callers that expect return codes. Exceptions are logged
 * and turned into UNKNOWN_ERROR, and the data is handed back through out parameters.
 */
using System;
using System.Collections.Generic;
using TELVIRIX.CommonLib;
using TELVIRIX.Core.Common;
using TELVIRIX.Core.WIN32;

namespace TELVIRIX.Core.Data
{
    /// <summary>
    /// Provides hardware data of the machine
    /// </summary>
    internal class SystemInfoProvider : DataProvider
    {
        /// <inheritdoc />
        internal SystemInfoProvider(TelvirixConfiguration telvirixConfiguration) : base(telvirixConfiguration)
        { }

        internal IntPtr GetVideoControllersData(out List<VideoController> videoControllers)
        {
            // Assigned before the try, so on a failed read the caller gets an empty list rather
            // than null.
            videoControllers = new List<VideoController>();
            try
            {
                videoControllers = SystemInfo.GetVideoControllersData();
                // A machine that reports no controllers still gets OK, with an empty list.
                return (IntPtr)ReturnCode.OK;
            }
            catch (Exception e)
            {
                Logger.Error("Unable to read video controllers data");
                Logger.Error(e.Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }
        }

        internal IntPtr GetProcessorData(out Processor processor)
        {
            processor = null;
            try
            {
                processor = SystemInfo.GetProcessorData();
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
            }

            // Covers both a thrown read and a query with no Win32_Processor row, since the read
            // returns null then. The first case logs two errors.
            if (processor == null)
            {
                Logger.Error("Unable to read processor data");
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }

            return (IntPtr)ReturnCode.OK;
        }
    }
}
