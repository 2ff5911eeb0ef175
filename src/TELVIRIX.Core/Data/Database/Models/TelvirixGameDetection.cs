/*
 * Plain data holder for an action id, its argument string and a priority.
 */
namespace TELVIRIX.Core.Data.Database.Models
{
    internal class TelvirixGameDetection
    {
        public int ActionId { get; set; }
        public string Arguments { get; set; }
        public int Priority { get; set; }
    }
}
