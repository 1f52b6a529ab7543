using System;

namespace Versus.Enums
{
    /// <summary>
    /// Contains the modifier flags for the various modifiers in the game
    /// </summary>
    [Flags]
    public enum Modifiers
    {
        /// <summary>
        /// Unknown is zero, so HasFlag(Unknown) is always true; None is its own bit and can be
        /// combined with the others.
        /// </summary>
        Unknown = 0x0,
        None = 0x01,
        InstaFail = 0x02,
        BatteryEnergy = 0x04,
        DisappearingArrows = 0x08,
        GhostNotes = 0x10,
        FasterSong = 0x20,
        NoFail = 0x40,
        NoObstacles = 0x80,
        NoBombs = 0x100,
        SlowerSong = 0x200,
        NoArrows = 0x400,
        SmallCubes = 0x800,
        ProMode = 0x1000,
        StrictAngle = 0x2000,
        ZenMode = 0x4000,
        SuperFastSong = 0x8000
    }
}
