/*
 * Shows centered instruction texts telling Oculus players to link their Steam account before using
 * the mod. The texts are built once and stacked down the view by their anchored y positions.
 */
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
            // Built only on the first activation into the hierarchy, so later activations do not
            // add duplicate texts.
            if (firstActivation && addedToHierarchy)
            {
                // Each line sizes its container to its text and is placed by anchored y: 22, 5, -3
                // and -15 from top to bottom.
                TextMeshProUGUI linkNeededText = BeatSaberUI.CreateText(rectTransform, "You will need to link your Oculus account to\nyour Steam account to use this mod", Vector2.zero);
                linkNeededText.fontSize = 6f;
                linkNeededText.alignment = TextAlignmentOptions.Center;
                linkNeededText.autoSizeTextContainer = true;
                linkNeededText.rectTransform.SetAnchoredPosition(new Vector2(0, 22));

                TextMeshProUGUI instructionsText = BeatSaberUI.CreateText(rectTransform, "Visit the url below and follow the instructions.", Vector2.zero);
                instructionsText.fontSize = 5f;
                instructionsText.alignment = TextAlignmentOptions.Center;
                instructionsText.autoSizeTextContainer = true;
                instructionsText.rectTransform.SetAnchoredPosition(new Vector2(0, 5));

                // Address line, placed between the instruction line and the browser line and
                // styled like them.
                var linkText = BeatSaberUI.CreateText(rectTransform, "https://linkaccount.example/", Vector2.zero);
                linkText.fontSize = 5f;
                linkText.alignment = TextAlignmentOptions.Center;
                linkText.autoSizeTextContainer = true;
                linkText.rectTransform.SetAnchoredPosition(new Vector2(0, -3));

                TextMeshProUGUI browserText = BeatSaberUI.CreateText(rectTransform, "Visit the above URL in your browser", Vector2.zero);
                browserText.fontSize = 5f;
                browserText.alignment = TextAlignmentOptions.Center;
                browserText.autoSizeTextContainer = true;
                browserText.rectTransform.SetAnchoredPosition(new Vector2(0, -15));
            }
        }
    }
}
