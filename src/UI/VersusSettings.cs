/*
 * Exposes the mod's user options to BeatSaberMarkupLanguage views. Each property tagged with a
 * UIValue key is bound by that key. It reads its current value from Plugin.cfg and writes changes
 * back through Plugin.cfg.Set, passing the config member's name through nameof. The class keeps no
 * setting values of its own, only the fixed choice list for the score-or-difference option, so
 * every read reflects whatever Plugin.cfg holds at that moment. Most properties forward one to
 * one, and the exceptions that convert a type or override a value are noted where they occur.
 */
using System.Collections.Generic;
using System.Linq;
using BeatSaberMarkupLanguage.Attributes;
using UnityEngine;

namespace Versus.UI
{
    /// <summary>
    /// Changing a UIValue key here needs the same key changed in the view markup. Renaming a config
    /// member changes the key string handed to Set, because that string comes from nameof.
    /// </summary>
    public class VersusSettings : PersistentSingleton<VersusSettings>
    {
        [UIValue("only-submit-scores")]
        public bool OnlySubmitScores
        {
            get => Plugin.cfg.OnlySubmitScores;
            // nameof yields the bare member name, here "OnlySubmitScores", which is the key Set
            // receives; every setter below follows this pattern.
            set => Plugin.cfg.Set(nameof(Plugin.cfg.OnlySubmitScores), value);
        }

        [UIValue("twitch-challenges")]
        public bool TwitchChallenges
        {
            get => Plugin.cfg.TwitchChallenges;
            // When Plugin.ChatCorePresent is false, the stored value is always false. Switching
            // this on without ChatCore still saves false, and the getter then reports it as off.
            set => Plugin.cfg.Set(nameof(Plugin.cfg.TwitchChallenges), Plugin.ChatCorePresent ? value : false);
        }

        [UIValue("results-beat-gloat")]
        public bool ResultsBeatGloat
        {
            get => Plugin.cfg.ShowBeatGloat;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.ShowBeatGloat), value);
        }

        [UIValue("results-failed-gloat")]
        public bool ResultsFailedGloat
        {
            get => Plugin.cfg.ShowFailedGloat;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.ShowFailedGloat), value);
        }

        /// <summary>
        /// The two choices offered for the results-score-diff setting; the config keeps only
        /// whether Score was picked.
        /// </summary>
        public enum Diff
        {
            Score,
            Difference
        }

        /// <summary>
        /// Bound under diff-options as the choice list for ResultsScoreDiff, with the enum values
        /// boxed into a List&lt;object&gt; in this order, Score first.
        /// </summary>
        [UIValue("diff-options")]
        private List<object> DiffOptions = (new object[]
        {
            Diff.Score,
            Diff.Difference,
        }).ToList();

        [UIValue("results-score-diff")]
        public Diff ResultsScoreDiff
        {
            // The config stores a bool, not the enum. ShowScore true reads back as Score and false
            // as Difference, and the setter stores true only when Score is chosen.
            get => Plugin.cfg.ShowScore ? Diff.Score : Diff.Difference;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.ShowScore), value == Diff.Score);
        }

        [UIValue("results-gloat-threshold")]
        public int ResultsGloatThreshold
        {
            // The stored threshold is cast to int for the control, and the setter passes the int
            // back unchanged.
            get => (int)Plugin.cfg.FailedGloatThreshold;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.FailedGloatThreshold), value);
        }

        [UIValue("beat-text-colour")]
        public Color BeatTextColour
        {
            get => Plugin.cfg.BeatTextColour;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.BeatTextColour), value);
        }

        [UIValue("failed-text-colour")]
        public Color FailedTextColour
        {
            get => Plugin.cfg.FailedTextColour;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.FailedTextColour), value);
        }

        [UIValue("twitch-type-standard")]
        public bool TwitchTypeStandard
        {
            get => Plugin.cfg.ChallengeStandard;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.ChallengeStandard), value);
        }

        [UIValue("twitch-type-maul")]
        public bool TwitchTypeMaul
        {
            get => Plugin.cfg.ChallengeMaul;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.ChallengeMaul), value);
        }

        [UIValue("twitch-type-claws")]
        public bool TwitchTypeClaws
        {
            get => Plugin.cfg.ChallengeClaws;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.ChallengeClaws), value);
        }

        [UIValue("twitch-type-golf")]
        public bool TwitchTypeGolf
        {
            get => Plugin.cfg.ChallengeGolf;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.ChallengeGolf), value);
        }

        [UIValue("twitch-type-spear")]
        public bool TwitchTypeSpear
        {
            get => Plugin.cfg.ChallengeSpear;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.ChallengeSpear), value);
        }

        [UIValue("twitch-username")]
        public string TwitchUsername
        {
            // The username is stored exactly as given, with no trimming or validation at this
            // level.
            get => Plugin.cfg.TwitchUserName;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.TwitchUserName), value);
        }

        [UIValue("twitch-srm-integration")]
        public bool TwitchSRMIntegration
        {
            get => Plugin.cfg.SRMIntegration;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.SRMIntegration), value);
        }

        [UIValue("twitch-srm-blacklist")]
        public bool TwitchSRMBlacklist
        {
            get => Plugin.cfg.SRMUseBlacklist;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.SRMUseBlacklist), value);
        }

        [UIValue("twitch-srm-limits")]
        public bool TwitchSRMLimits
        {
            get => Plugin.cfg.SRMUseLimits;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.SRMUseLimits), value);
        }

        [UIValue("twitch-min-song-length")]
        public int TwitchMinSongLength
        {
            get => Plugin.cfg.ChallengeMinLength;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.ChallengeMinLength), value);
        }

        [UIValue("twitch-max-song-length")]
        public int TwitchMaxSongLength
        {
            get => Plugin.cfg.ChallengeMaxLength;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.ChallengeMaxLength), value);
        }

        [UIValue("twitch-show-link-reminder")]
        public bool TwitchShowLinkReminder
        {
            // The UI key and property name differ from the config member, which is
            // ShowLinkMessage.
            get => Plugin.cfg.ShowLinkMessage;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.ShowLinkMessage), value);
        }

        [UIValue("twitch-auto-disable-nf")]
        public bool TwitchAutoDisableNF
        {
            // Writes ChallengeDisableNoFail, despite the shorter NF in the key and property name.
            get => Plugin.cfg.ChallengeDisableNoFail;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.ChallengeDisableNoFail), value);
        }

        [UIValue("twitch-show-additional-gloats")]
        public bool TwitchShowAdditionalGloats
        {
            get => Plugin.cfg.ShowAdditionalGloats;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.ShowAdditionalGloats), value);
        }

        [UIValue("twitch-summarize-additional")]
        public bool TwitchSummarizeAdditional
        {
            get => Plugin.cfg.AdditionalGloatsSummary;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.AdditionalGloatsSummary), value);
        }

        [UIValue("twitch-limit-user")]
        public int TwitchLimitUser
        {
            get => Plugin.cfg.UserChallengeLimit;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.UserChallengeLimit), value);
        }

        [UIValue("twitch-limit-sub")]
        public int TwitchLimitSub
        {
            get => Plugin.cfg.SubChallengeLimit;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.SubChallengeLimit), value);
        }

        [UIValue("twitch-limit-mod")]
        public int TwitchLimitMod
        {
            get => Plugin.cfg.ModChallengeLimit;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.ModChallengeLimit), value);
        }

        /// <summary>
        /// The UI key says limit, but this reads and writes VipBonusChallenges.
        /// </summary>
        [UIValue("twitch-limit-vip")]
        public int TwitchLimitVip
        {
            get => Plugin.cfg.VipBonusChallenges;
            set => Plugin.cfg.Set(nameof(Plugin.cfg.VipBonusChallenges), value);
        }
    }
}
