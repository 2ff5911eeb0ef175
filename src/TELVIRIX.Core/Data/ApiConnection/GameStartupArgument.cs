/*
 * Mutable data carrier with five settable properties and no behavior; consumers fill and read them
 * directly.
 */
namespace TELVIRIX.Core.Data.ApiConnection
{
    public class GameStartupArgument
    {
        public int StarterId { get; set; }
        public string Arguments { get; set; }
        public int[] DetectionRestriction { get; set; }
        public string Other { get; set; }
        public int Priority { get; set; }
    }
}
