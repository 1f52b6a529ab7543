using BeatSaberMarkupLanguage;
using HMUI;
using TMPro;
using UnityEngine;
using Versus.Extensions;

namespace Versus.UI.ViewControllers
{
    public class OculusLinkSteamViewController : ViewController
    {
        protected override void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling)
        {
            // The text is created once, on the first activation, and later activations reuse it.
            if (firstActivation && addedToHierarchy)
            {
                // The four lines are stacked from top to bottom at y = 22, 5, -3 and -15. The
                // smaller gaps under the second line keep the link grouped with its two
                // instructions.
                TextMeshProUGUI textMeshProUGUI = BeatSaberUI.CreateText(rectTransform, "You will need to link your Oculus account to\nyour Steam account to use this mod", Vector2.zero);
                textMeshProUGUI.fontSize = 6f;
                textMeshProUGUI.alignment = TextAlignmentOptions.Center;
                textMeshProUGUI.autoSizeTextContainer = true;
                textMeshProUGUI.rectTransform.SetAnchoredPosition(new Vector2(0, 22));

                TextMeshProUGUI textMeshProUGUI2 = BeatSaberUI.CreateText(rectTransform, "Visit the url below and follow the instructions.", Vector2.zero);
                textMeshProUGUI2.fontSize = 5f;
                textMeshProUGUI2.alignment = TextAlignmentOptions.Center;
                textMeshProUGUI2.autoSizeTextContainer = true;
                textMeshProUGUI2.rectTransform.SetAnchoredPosition(new Vector2(0, 5));

                var linkText = BeatSaberUI.CreateText(rectTransform, "https://linkaccount.example/", Vector2.zero);
                linkText.fontSize = 5f;
                linkText.alignment = TextAlignmentOptions.Center;
                linkText.autoSizeTextContainer = true;
                linkText.rectTransform.SetAnchoredPosition(new Vector2(0, -3));

                TextMeshProUGUI textMeshProUGUI3 = BeatSaberUI.CreateText(rectTransform, "Visit the above URL in your browser", Vector2.zero);
                textMeshProUGUI3.fontSize = 5f;
                textMeshProUGUI3.alignment = TextAlignmentOptions.Center;
                textMeshProUGUI3.autoSizeTextContainer = true;
                textMeshProUGUI3.rectTransform.SetAnchoredPosition(new Vector2(0, -15));
            }
        }
    }
}
