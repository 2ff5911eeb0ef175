/*
 * Holds an optimization status code and an optional used profile id.
 */
namespace TELVIRIX.Core.Data.Database.Models
{
    internal class TelvirixGameStatus
    {
        public int GameOptimizationStatus { get; set; }
        public int? ProfileUsed { get; set; }
    }
}
