/*
 * Declares a five-option enum whose values run from 0 to 4 in order.
 */
namespace Versus.UI.ViewControllers
{
    public enum DifficultySetting { No, Yes, New, IncludeNew, NewSeperated };
}
