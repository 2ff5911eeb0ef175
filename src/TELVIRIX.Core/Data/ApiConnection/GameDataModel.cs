/*
 * Plain data classes with settable properties describing a game title and its lists of detection
 * actions and startup arguments; they have no behaviour of their own.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace TELVIRIX.Core.Data.ApiConnection
{
    public class GameDataModel
    {
        public int TitleId { get; set; }
        public string Name { get; set; }
        public int TELVIRIXStatus { get; set; }
        /// <summary>
        /// The attribute is only metadata and does not assign anything; an int property already
        /// starts at 0.
        /// </summary>
        [DefaultValue(0)]
        public int IGTType { get; set; }
        public List<GameDetectionActions> DetectionActions { get; set; }
        public List<GameStartupArgument> StartupArguments { get; set; }
    }

    public class GameDetectionActions
    {
        public int Id { get; set; }
        public int ActionId { get; set; }
        public string Arguments { get; set; }
        public int Priority { get; set; }
    }
}
