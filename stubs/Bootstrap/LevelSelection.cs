// Stand-in for the player in level selection: categories, packs and levels, picked the way the
// game's screens pick them.
using System;
using System.Linq;
using HMUI;
using IPA.Utilities;

namespace Stubs
{
    public partial class GameHost
    {
        public IAnnotatedBeatmapLevelCollection SelectedPack => Scene.Packs.selectedAnnotatedBeatmapLevelCollection;
        public IPreviewBeatmapLevel SelectedLevel { get; private set; }

        partial void GameAction(string verb, string arg, ref bool handled)
        {
            handled = true;
            switch (verb)
            {
                case "category": Category(arg); break;
                case "pack": Pack(arg); break;
                case "level": Level(arg); break;
                default: handled = false; GameplayAction(verb, arg, ref handled); break;
            }
        }

        partial void GameplayAction(string verb, string arg, ref bool handled);

        private void RequireSolo()
        {
            if (Top != Scene.Solo) throw new InvalidOperationException("level selection is not on screen");
        }

        /// <summary>A click on a category of the category bar, by its name ("Versus Lists", "CustomSongs", ...).</summary>
        public void Category(string name)
        {
            RequireSolo();
            var shown = Scene.Categories.shownCategories.ToList();
            int i = shown.FindIndex(c => string.Equals(c.localizedKey, name, StringComparison.OrdinalIgnoreCase) || string.Equals(c.levelCategory.ToString(), name, StringComparison.OrdinalIgnoreCase));
            if (i < 0) throw new InvalidOperationException($"no category '{name}'; there are: {string.Join(", ", shown.Select(c => c.localizedKey))}");
            Scene.CategoryControl.Click(i);
        }

        /// <summary>A click on a pack of the pack list, by its name (or a part of it).</summary>
        public void Pack(string name)
        {
            RequireSolo();
            var packs = Scene.LevelFiltering.shownPacks;
            var pack = packs.FirstOrDefault(p => string.Equals(p.collectionName, name, StringComparison.OrdinalIgnoreCase))
                ?? packs.FirstOrDefault(p => p.collectionName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                ?? throw new InvalidOperationException($"no pack '{name}'");
            Scene.LevelFiltering.__SelectCollection(pack);
        }

        /// <summary>A click on a level of the selected pack, by its name or hash.</summary>
        public void Level(string nameOrHash)
        {
            RequireSolo();
            if (SelectedPack == null) throw new InvalidOperationException("no pack selected");
            var level = SelectedPack.beatmapLevelCollection.beatmapLevels.FirstOrDefault(l =>
                string.Equals(l.songName, nameOrHash, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(SongCore.Collections.hashForLevelID(l.levelID), nameOrHash, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"no level '{nameOrHash}' in {SelectedPack.collectionName}");
            SelectLevel(level);
        }

        /// <summary>What the game does when a level of the list is selected.</summary>
        private void SelectLevel(IPreviewBeatmapLevel level)
        {
            SelectedLevel = level;
            Scene.LevelDetail.SetData(SelectedPack as IBeatmapLevelPack, level, true, false, false, false, Polyglot.Localization.Get("BUTTON_PLAY"), BeatmapDifficultyMask.All, new BeatmapCharacteristicSO[0]);
            BS_Utils.Utilities.BSEvents.RaiseLevelSelected(Scene.LevelCollection, level);
        }
    }
}
