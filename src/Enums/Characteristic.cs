/*
 * Lists map characteristics as byte values 0 to 6, each tagged with a Description string from
 * System.ComponentModel.
 */
using System.ComponentModel;

namespace Versus.Enums
{
    /// <summary>
    /// The enum with all the of the characteristics
    /// </summary>
    public enum Characteristic : byte
    {
        [Description("Standard")]
        Standard = 0,

        [Description("NoArrows")]
        NoArrows = 1,

        [Description("OneSaber")]
        OneSaber = 2,

        /// <summary>
        /// The description string starts with digits, unlike the member name.
        /// </summary>
        [Description("360Degree")]
        ThreeSixtyDegree = 3,

        [Description("90Degree")]
        NinetyDegree = 4,

        [Description("Lightshow")]
        Lightshow = 5,

        [Description("Lawless")]
        Lawless = 6
    }
}
