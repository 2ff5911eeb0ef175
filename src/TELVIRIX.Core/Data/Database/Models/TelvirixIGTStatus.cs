/*
 * Stored instant game tuning status, holding a generic and a profiled status for each of the
 * integrated and discrete video controllers.
 */
using TELVIRIX.Core.TELVIRIX.InstantGameTuning;

namespace TELVIRIX.Core.Data.Database.Models
{
    internal class TelvirixIGTStatus
    {
        public int Type { get; set; }

        // i - integrated video controller, d - discrete video controller
        public StatusGeneric iGenericIGTStatus { get; set; }
        public StatusProfiled iProfiledIGTStatus { get; set; }
        public StatusGeneric dGenericIGTStatus { get; set; }
        public StatusProfiled dProfiledIGTStatus { get; set; }

        /// <summary>
        /// Replaces both discrete-controller statuses in one call, so the generic and profiled pair
        /// come from the same caller.
        /// </summary>
        public void SetStatusDiscreet(StatusGeneric generic, StatusProfiled profiled)
        {
            dGenericIGTStatus = generic;
            dProfiledIGTStatus = profiled;
        }

        /// <summary>
        /// Same for the integrated controller, leaving the discrete pair untouched.
        /// </summary>
        public void SetStatusIntegrated(StatusGeneric generic, StatusProfiled profiled)
        {
            iGenericIGTStatus = generic;
            iProfiledIGTStatus = profiled;
        }
    }
}
