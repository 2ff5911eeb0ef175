/*
 * Holds one game title's identity, detection state, optimization state, profile ids and an IGT
 * availability value. It is filled either field by field through the public constructor or from a
 * dynamic object whose nested status members may be null.
 */
using System.Collections.Generic;

namespace TELVIRIX.CommonLib.Models
{
    public class GameInfo
    {
        public int TitleId { get; set; }
        public string TitleName { get; set; }

        public bool Detected { get; set; }
        public string ExecutableLocation { get; set; }

        public bool Optimizable { get; set; }
        public bool Optimized { get; set; }

        public int? AppliedProfile { get; set; }
        public List<int> AvailableProfiles { get; set; }

        public int IGTAvailable { get; set; }

        public GameInfo() {}

        /// <summary>
        /// Members are looked up by name at run time, so a missing member fails only when this
        /// runs; AvailableProfiles is never set here and stays null.
        /// </summary>
        internal GameInfo(dynamic game)
        {
            TitleId = game.TitleId;
            TitleName = game.TitleName;
            Detected = game.Detected;

            // Only a status of 0 marks the title optimizable; for example, 2 gives false.
            Optimizable = (game.TelvirixStatus == 0);
            IGTAvailable = game.IGTAvailable;

            // Without detection status, ExecutableLocation stays null.
            if (game.TelvirixGameDetectionStatus != null)
            {
                ExecutableLocation = game.TelvirixGameDetectionStatus.ExecutableLocation;
            }

            if(game.TelvirixGameStatus != null)
            {
                // Only status 1 counts as optimized, and AppliedProfile takes ProfileUsed as
                // given, null included.
                Optimized = (game.TelvirixGameStatus.GameOptimizationStatus == 1);
                AppliedProfile = game.TelvirixGameStatus.ProfileUsed;
            } else
            {
                Optimized = false;
            }
        }

        public GameInfo(int titleId, string titleName, bool detected, bool optimizable, bool optimized, List<int> availableProfiles, int igtAvailable, int? appliedProfile = null)
        {
            TitleId = titleId;
            TitleName = titleName;
            Detected = detected;
            Optimizable = optimizable;
            Optimized = optimized;
            IGTAvailable = igtAvailable;
            AppliedProfile = appliedProfile;
            AvailableProfiles = availableProfiles;
        }

        public override string ToString()
        {
            // For example, name "Sample" with id 7 gives "Sample [7]".
            return $"{TitleName} [{TitleId}]";
        }
    }
}
