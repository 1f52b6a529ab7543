namespace Versus.Enums
{
    /// <summary>
    /// This enumeration contains the various game mode values (NOTE: These are battle royale game modes, NOT the characteristics)
    /// </summary>
    public enum GameMode : byte
    {
        /// <summary>
        /// Values are spaced by ten in a byte, so they cannot exceed 255.
        /// </summary>
        Standard = 0,
        Maul = 10,
        Claws = 20,
        Golf = 30,
        Spear = 40,
        ClawsGolf = 50
    }
}
