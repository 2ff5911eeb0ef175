/*
 * IGT module record for a title: a profile number, integer availability values for generic and
 * profiled tuning on integrated and discrete controllers, and driver version bounds kept as
 * strings.
 */
namespace TELVIRIX.Core.Data.Database.Models
{
    internal class TelvirixIGTModule
    {
        public int TitleId { get; set; }
        public int Profile { get; set; }

        // Integrated video controller availability
        public int Generic { get; set; }
        public int Profiled { get; set; }

        // Discrete video controller availability
        public int dGeneric { get; set; }
        public int dProfiled { get; set; }

        public string DriverVersionMin { get; set; }
        public string DriverVersionMax { get; set; }
    }
}
