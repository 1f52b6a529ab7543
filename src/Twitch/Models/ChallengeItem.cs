namespace Versus.Twitch.Models
{
    using Versus.Twitch.Enums;

    /// <summary>
    /// Its Status is Versus.Twitch.Enums.ChallengeStatus, the same type as ChallengeModel.Status.
    /// </summary>
    public class ChallengeItem
    {
        public ChallengeStatus Status { get; set; }
        public string Key { get; set; }
    }
}
