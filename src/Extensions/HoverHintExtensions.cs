/*
 * Changes a hover hint's text and, when the shared hint panel is on screen or a re-show is asked
 * for, shows the hint again.
 */
using IPA.Utilities;
using HMUI;

namespace Versus.Extensions
{
    public static class HoverHintExtensions
    {
        public static void UpdateHintText(this HoverHint hoverHint, string hint, bool reShow = false)
        {
            // Both the controller and its panel are private fields read by reflection.
            var hoverHintController = hoverHint.GetField<HoverHintController, HoverHint>("_hoverHintController");
            hoverHint.text = hint;
            var hoverHintPanel = hoverHintController.GetField<HoverHintPanel, HoverHintController>("_hoverHintPanel");
            if (reShow || hoverHintPanel.isShown)
            {
                hoverHintController.ShowHint(hoverHint); // updates text
            }
        }
    }
}
