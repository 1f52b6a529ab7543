// Stand-in for playing a level: the game scene with the level data BS_Utils hands the plugin, and
// the results view with the results the player says.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public partial class GameHost
    {
        public LevelCompletionResults LastResults { get; private set; }
        private bool _playing;

        partial void GameplayAction(string verb, string arg, ref bool handled)
        {
            handled = true;
            switch (verb)
            {
                case "play": Play(); break;
                case "finish":
                    var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    Finish(int.Parse(p[0], CultureInfo.InvariantCulture), p.Length > 1 && p[1].Equals("failed", StringComparison.OrdinalIgnoreCase));
                    break;
                case "continue": Continue(); break;
                case "restart": Restart(); break;
                default: handled = false; ChatAction(verb, arg, ref handled); break;
            }
        }

        partial void ChatAction(string verb, string arg, ref bool handled);

        /// <summary>The cuttable notes of the level's difficulty file (bombs left out).</summary>
        private static int NoteCount(IPreviewBeatmapLevel level, BeatmapDifficulty difficulty)
        {
            // Levels that are not custom count a fixed 100 notes here, and a difficulty without a
            // file counts 0, whereas the game counts the notes of the beatmap it loaded.
            if (!(level is CustomPreviewBeatmapLevel custom) || custom.customLevelPath == null) return 100;
            var info = JObject.Parse(File.ReadAllText(Path.Combine(custom.customLevelPath, "info.dat")));
            var file = info["_difficultyBeatmapSets"]?.SelectMany(s => s["_difficultyBeatmaps"]).FirstOrDefault(d => (string)d["_difficulty"] == difficulty.ToString())?["_beatmapFilename"];
            var path = file == null ? null : Path.Combine(custom.customLevelPath, (string)file);
            if (path == null || !File.Exists(path)) return 0;
            return JObject.Parse(File.ReadAllText(path))["_notes"]?.Count(n => (int?)n["_type"] != 3) ?? 0;
        }

        /// <summary>Starts the selected level at the selected difficulty: the level data is set and the game scene loads.</summary>
        public void Play(bool practice = false)
        {
            RequireSolo();
            if (SelectedLevel == null) throw new InvalidOperationException("no level selected");
            var difficulty = Scene.PlayerData.playerData.lastSelectedBeatmapDifficulty;
            BS_Utils.Plugin.LevelData.GameplayCoreSceneSetupData = new GameplayCoreSceneSetupData
            {
                difficultyBeatmap = new DifficultyBeatmap
                {
                    level = (IBeatmapLevel)SelectedLevel,
                    difficulty = difficulty,
                    beatmapData = new BeatmapData { cuttableNotesType = NoteCount(SelectedLevel, difficulty) },
                    parentDifficultyBeatmapSet = new DifficultyBeatmapSet { beatmapCharacteristic = new BeatmapCharacteristicSO { serializedName = "Standard" } }
                },
                practiceSettings = practice ? new PracticeSettings() : null
            };
            BS_Utils.Plugin.LevelData.IsSet = true;
            _playing = true;
            BS_Utils.Utilities.BSEvents.RaiseGameSceneLoaded();
            Output($"Playing {SelectedLevel.songName} on {difficulty}");
            Wait(0.5);
        }

        /// <summary>Ends the level with the given score and shows the results view.</summary>
        public void Finish(int score, bool failed)
        {
            if (!_playing) throw new InvalidOperationException("no level is being played");
            _playing = false;
            var modifiers = new GameplayModifiers();
            float multiplier = 1;
            foreach (var t in Scene.Modifiers.GetComponentsInChildren<GameplayModifierToggle>(true).Where(t => t.toggle.isOn))
            {
                var field = MenuScene.ModifierTable.First(m => m.name == t.gameplayModifier.name);
                typeof(GameplayModifiers).GetField(field.field).SetValue(modifiers, true);
                multiplier += field.mult;
            }
            var notes = ((DifficultyBeatmap)BS_Utils.Plugin.LevelData.GameplayCoreSceneSetupData.difficultyBeatmap).beatmapData.cuttableNotesType;
            LastResults = new LevelCompletionResults
            {
                levelEndStateType = failed ? LevelCompletionResults.LevelEndStateType.Failed : LevelCompletionResults.LevelEndStateType.Cleared,
                modifiedScore = score,
                rawScore = multiplier > 0 ? (int)Math.Round(score / multiplier) : score,
                gameplayModifiers = modifiers,
                energy = failed ? 0 : 1,
                goodCutsCount = notes,
                fullCombo = !failed,
            };
            Scene.Results.Init(LastResults);
            Scene.Solo.__ShowResults(true);
        }

        public void Continue()
        {
            Scene.Results.__Continue();
            Scene.Solo.__ShowResults(false);
        }

        public void Restart()
        {
            Scene.Results.__Restart();
            Scene.Solo.__ShowResults(false);
            Play(BS_Utils.Plugin.LevelData.GameplayCoreSceneSetupData?.practiceSettings != null);
        }
    }
}
