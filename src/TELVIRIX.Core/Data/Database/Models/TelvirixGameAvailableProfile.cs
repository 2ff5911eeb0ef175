/*
 * Data holder that pairs a profile id with a location path string.
 */
namespace TELVIRIX.Core.Data.Database.Models
{
    internal class TelvirixGameAvailableProfile
    {
        public int ProfileId { get; set; }
        public string LocationPath { get; set; }
    }
}
