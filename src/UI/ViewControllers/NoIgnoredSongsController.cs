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
            // The text is built on the first activation only and is kept on later activations.
            if (firstActivation && addedToHierarchy)
            {
                var _noIgnoredSongsText = BeatSaberUI.CreateText(rectTransform, "No Ignored Songs", UnityEngine.Vector2.zero);
                _noIgnoredSongsText.fontSize = 9f;
                _noIgnoredSongsText.alignment = TextAlignmentOptions.Center;
                _noIgnoredSongsText.autoSizeTextContainer = true;
                // Centred on the parent's anchor point.
                _noIgnoredSongsText.rectTransform.SetAnchoredPosition(new UnityEngine.Vector2(0, 0));
            }
        }
    }
}
