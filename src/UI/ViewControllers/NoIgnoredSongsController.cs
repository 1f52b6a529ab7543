/*
 * Displays a centered "No Ignored Songs" label. The label is created only on the first activation
 * that also adds the view to the hierarchy, and later activations leave it unchanged.
 */
using TMPro;
using BeatSaberMarkupLanguage;
using HMUI;

using Versus.Extensions;

namespace Versus.UI.ViewControllers
{
    public class NoIgnoredSongsController : ViewController
    {
        protected override void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling)
        {
            if (firstActivation && addedToHierarchy)
            {
                // The label is parented directly to the view's own rectTransform and anchored at
                // its center.
                var noIgnoredSongsText = BeatSaberUI.CreateText(rectTransform, "No Ignored Songs", UnityEngine.Vector2.zero);
                noIgnoredSongsText.fontSize = 9f;
                noIgnoredSongsText.alignment = TextAlignmentOptions.Center;
                noIgnoredSongsText.autoSizeTextContainer = true;
                noIgnoredSongsText.rectTransform.SetAnchoredPosition(UnityEngine.Vector2.zero);
            }
        }
    }
}
