using System.Linq;
using TELVIRIX.Core.Data.ApiConnection;
using TELVIRIX.Core.Data.Database.Models;

namespace TELVIRIX.Core.Data
{
    /// <summary>
    /// Class responsible for converting API Model Objects to Database Model
    /// </summary>
    internal static class Converter
    {
        /// <summary>
        /// Maps API data model to DataBase Object
        /// </summary>
        /// <param name="game">Game instance to update</param>
        /// <param name="gameDataModel">Data model fetched from API</param>
        internal static void UpdateDbFromApi(ref Game game, GameDataModel gameDataModel)
        {
            game.TitleId = gameDataModel.TitleId;
            game.TitleName = gameDataModel.Name;

            game.TelvirixStatus = gameDataModel.TELVIRIXStatus;

            if (gameDataModel.IGTType > 0)
            {
                game.TelvirixIGTStatus = game.TelvirixIGTStatus ?? new TelvirixIGTStatus();
                game.TelvirixIGTStatus.Type = gameDataModel.IGTType;
            }

            game.TelvirixGameDetectionActions = new System.Collections.Generic.List<TelvirixGameDetection>();
            game.TelvirixGameStartupArguments = new System.Collections.Generic.List<TelvirixGameStartupArgument>();
            foreach (var action in gameDataModel.DetectionActions)
            {
                var telvirixDetectActionsCommand = new TelvirixGameDetection
                {
                    ActionId = action.ActionId,
                    Arguments = action.Arguments,
                    Priority = action.Priority
                };

                game.TelvirixGameDetectionActions.Add(telvirixDetectActionsCommand);
            }

            foreach (var command in gameDataModel.StartupArguments)
            {
                var telvirixStartupCommand = new TelvirixGameStartupArgument
                {
                    StarterId = command.StarterId,
                    Arguments = command.Arguments,
                    Priority = command.Priority,
                    DetectionRestriction = command.DetectionRestriction?.ToList(),
                    Other = command.Other
                };

                game.TelvirixGameStartupArguments.Add(telvirixStartupCommand);
            }
        }

        /// <summary>
        /// Converts API objects to DB objects.
        /// </summary>
        /// <param name="gameDataModel">The API model to convert</param>
        /// <returns>New instance of Game class</returns>
        internal static Game ConvertApiToDb(GameDataModel gameDataModel)
        {
            var game = new Game();

            UpdateDbFromApi(ref game, gameDataModel);

            return game;
        }
    }
}
