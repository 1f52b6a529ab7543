/*
 * Helpers that read or change a Unity UI button through its children: the icon image, the text
 * labels, the ImageView named Underline, the padding around the child named Text, and the
 * BGHighlight child that marks a toggle state. Each call looks the children up again, so a helper
 * works on any button built with that child layout. Where the lookup uses First, Find or direct
 * component access, a missing child throws; the FirstOrDefault and null-checked helpers do nothing
 * instead.
 */
using System.Linq;
using Polyglot;
using UnityEngine;
using UnityEngine.UI;
using HMUI;
using TMPro;

namespace Versus.Extensions
{
    public static class ButtonExtensions
    {
        public static void SetButtonIcon(this Button btn, Sprite icon)
        {
            // A button whose only Image is its own has no separate icon, so the sprite is set only
            // when more than one Image exists; First then throws if none is named Icon.
            if (btn.GetComponentsInChildren<Image>().Count() > 1)
            {
                btn.GetComponentsInChildren<Image>().First(x => x.name == "Icon").sprite = icon;
            }
        }

        public static void SetButtonText(this Button btn, string text)
        {
            // The localizing component is destroyed before the text is written, so the new text is
            // not left under its control.
            var localizedText = btn.GetComponentInChildren<LocalizedTextMeshProUGUI>();
            if (localizedText != null)
            {
                Object.Destroy(localizedText);
            }

            TextMeshProUGUI tmpGUI = btn.GetComponentInChildren<TextMeshProUGUI>();
            if (tmpGUI != null)
            {
                tmpGUI.text = text;
            }
        }

        public static HoverHint AddHintText(this Button btn, string hint)
        {
            // Delegates to the RectTransform overload of AddHintText, using the button's own
            // transform.
            return (btn.transform as RectTransform).AddHintText(hint);
        }

        public static void Enable(this Button btn)
        {
            btn.SetActive(true);
        }

        public static void Disable(this Button btn)
        {
            btn.SetActive(false);
        }

        /// <summary>
        /// Enable and Disable both route here; this shows or hides the whole GameObject rather than
        /// changing whether the Button is interactable.
        /// </summary>
        public static void SetActive(this Button btn, bool state)
        {
            btn.gameObject.SetActive(state);
        }

        public static string GetButtonText(this Button btn)
        {
            var tmpGUI = btn.GetComponentInChildren<TextMeshProUGUI>();
            if (tmpGUI != null)
            {
                return tmpGUI.text;
            }

            // Returns an empty string, not null, when the button has no TextMeshProUGUI child.
            return string.Empty;
        }

        public static void RemoveButtonUnderline(this Button parent)
        {
            // Only the first ImageView named Underline is destroyed, and only that component, not
            // its GameObject.
            var underline = parent.GetComponentsInChildren<ImageView>().FirstOrDefault(x => x.name == "Underline");
            if (underline != null)
            {
                Object.Destroy(underline);
            }
        }

        public static void SetButtonUnderlineColor(this Button parent, Color color)
        {
            var underline = parent.GetComponentsInChildren<ImageView>().FirstOrDefault(x => x.name == "Underline");
            if (underline != null)
            {
                underline.color = color;
            }
        }

        public static RectOffset GetTextPaddingConstraints(this Button btn)
        {
            // Searches children including inactive ones for the one named Text, then returns the
            // padding of its parent's HorizontalLayoutGroup; throws if either is missing.
            return btn.GetComponentsInChildren<RectTransform>(true).First(c => c.name == "Text").parent.GetComponent<HorizontalLayoutGroup>().padding;
        }

        public static void SetToggleState(this Button button, bool state)
        {
            // Find returns null when there is no BGHighlight child, so a button without one throws
            // here.
            button.transform.Find("BGHighlight").gameObject.SetActive(state);
        }

        public static void SetToggleColor(this Button button, Color color)
        {
            button.transform.Find("BGHighlight").GetComponentInChildren<ImageView>().color = color;
        }
    }
}
