/*
 * Holds a starter id with its arguments, a list of detection restrictions, extra text and a
 * priority.
 */
using System.Collections.Generic;

namespace TELVIRIX.Core.Data.Database.Models
{
    internal class TelvirixGameStartupArgument
    {
        public int StarterId { get; set; }
        public string Arguments { get; set; }
        public List<int> DetectionRestriction { get; set; }
        public string Other { get; set; }
        public int Priority { get; set; }
    }
}
