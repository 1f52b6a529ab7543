/*
 * Builds Unity UI elements by cloning templates found among loaded objects and placing them under
 * a parent RectTransform. Each creator looks up a template by name with
 * Resources.FindObjectsOfTypeAll and takes the last match. It instantiates that template under the
 * parent, strips or hides parts of it, then sets centered anchors, position, size and click
 * handler. The text and position helpers use the same centered-anchor layout. The hover hint
 * helper keeps one HoverHintController in a static field that every hint it creates shares.
 */
using BeatSaberMarkupLanguage;
using BeatSaberMarkupLanguage.Components;
using static BeatSaberMarkupLanguage.Utilities;
using HMUI;
using IPA.Utilities;
using Polyglot;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Versus.Extensions
{
    public static class RectTransformExtensions
    {
        /// <summary>
        /// Filled on the first AddHintText call and reused by every later hint; Unity's null check
        /// also turns true once the cached controller is destroyed, which triggers a fresh lookup.
        /// </summary>
        private static HoverHintController _hoverHintController;

        /// <summary>
        /// Create a new TextMeshProUGUI.
        /// </summary>
        /// <param name="rect"></param>
        /// <param name="text"></param>
        /// <param name="fontSize"></param>
        /// <param name="autoSize"></param>
        /// <param name="alignment"></param>
        /// <param name="size"></param>
        /// <param name="anchoredPosition"></param>
        /// <returns></returns>
        public static TMPro.TextMeshProUGUI NewText(this RectTransform rect, string text, float fontSize, bool autoSize, TMPro.TextAlignmentOptions alignment, Vector2 size, Vector2 anchoredPosition)
        {
            // The text is created at the origin with the given size; the anchoredPosition argument
            // is applied afterwards by SetAnchoredPosition, which also recenters the anchors.
            TMPro.TextMeshProUGUI newText = BeatSaberUI.CreateText(rect, text, Vector2.zero, size);
            newText.fontSize = fontSize;
            newText.autoSizeTextContainer = autoSize;
            newText.alignment = alignment;

            SetAnchoredPosition(newText.rectTransform, anchoredPosition);
            return newText;
        }

        /// <summary>
        /// Create an icon button
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="name"></param>
        /// <param name="buttonTemplate"></param>
        /// <param name="anchoredPosition"></param>
        /// <param name="sizeDelta"></param>
        /// <param name="onClick"></param>
        /// <param name="icon"></param>
        /// <returns></returns>
        public static Button CreateIconButton(this RectTransform parent, string name, string buttonTemplate, Vector2 anchoredPosition, Vector2 sizeDelta, UnityEngine.Events.UnityAction onClick, Sprite icon)
        {
            //get original button
            Button originalButton = Resources.FindObjectsOfTypeAll<Button>().Last(x => x.name == buttonTemplate);
            //create a button gameobject and set it's parent and name
            Button icon_button = GameObject.Instantiate(originalButton, parent, false);
            // The template is the last loaded Button whose name equals buttonTemplate exactly, and
            // Last throws InvalidOperationException if none is loaded. The clone keeps its local
            // layout because Instantiate was told not to keep world position.
            icon_button.name = name;
            icon_button.interactable = true;

            //destroy hinting
            GameObject.Destroy(icon_button.GetComponent<HoverHint>());
            // Both hint components are removed, so the clone shows no hint copied from the
            // template.
            GameObject.Destroy(icon_button.GetComponent<LocalizedHoverHint>());

            //add external components
            ExternalComponents externalComponents = icon_button.gameObject.AddComponent<ExternalComponents>();
            // First throws if no child LayoutGroup is named Content, so the template must have
            // one.
            externalComponents.components.Add(icon_button.GetComponentsInChildren<LayoutGroup>().First(x => x.name == "Content"));

            //remove text
            Transform content = icon_button.transform.Find("Content");
            // Destroy takes effect at the end of the frame; if the Content child has no Text
            // child, Find returns null and this line throws.
            GameObject.Destroy(content.Find("Text").gameObject);

            //create the image
            ImageView icon_image = new GameObject("Icon").AddComponent<ImageView>();
            icon_image.material = ImageResources.NoGlowMat;
            icon_image.rectTransform.SetParent(content, false);
            // The icon is a square on the shorter side of sizeDelta: for (20, 12) it becomes 12 by
            // 12, and preserveAspect keeps the sprite's own proportions inside that square.
            float shortest = Math.Min(sizeDelta.x, sizeDelta.y);
            icon_image.rectTransform.sizeDelta = new Vector2(shortest, shortest);
            icon_image.sprite = icon;
            icon_image.preserveAspect = true;

            if (icon_image != null)
            {
                icon_button.gameObject.AddComponent<ButtonIconImage>().image = icon_image;
            }

            //more page button stuff?
            GameObject.Destroy(icon_button.transform.Find("Content").GetComponent<LayoutElement>());
            // The template's underline is hidden rather than destroyed; First throws if the clone
            // has no RectTransform named Underline.
            icon_button.GetComponentsInChildren<RectTransform>().First(x => x.name == "Underline").gameObject.SetActive(false);

            //content fitters
            ContentSizeFitter icon_fitter = icon_button.gameObject.AddComponent<ContentSizeFitter>();
            // Unconstrained on both axes means the fitter never resizes the button, so the
            // sizeDelta set below decides its size.
            icon_fitter.verticalFit = ContentSizeFitter.FitMode.Unconstrained;
            icon_fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

            //set position and size and onclick
            (icon_button.transform as RectTransform).anchorMin = new Vector2(0.5f, 0.5f);
            (icon_button.transform as RectTransform).anchorMax = new Vector2(0.5f, 0.5f);
            (icon_button.transform as RectTransform).anchoredPosition = anchoredPosition;
            (icon_button.transform as RectTransform).sizeDelta = sizeDelta;
            // Runtime listeners are cleared before onClick is added, so a null onClick leaves the
            // button with no runtime handler.
            icon_button.onClick.RemoveAllListeners();
            if (onClick != null) icon_button.onClick.AddListener(onClick);
            return icon_button;
        }

        /// <summary>
        /// Create a new toggle
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="name"></param>
        /// <param name="anchoredPosition"></param>
        /// <param name="sizeDelta"></param>
        /// <param name="onToggle"></param>
        /// <param name="placeHolder"></param>
        /// <param name="checkMark"></param>
        /// <param name="checkMarkColor"></param>
        /// <returns></returns>
        public static Toggle CreateToggle(this RectTransform parent, string name, Vector2 anchoredPosition, Vector2 sizeDelta, Action<bool> onToggle = null, Sprite placeHolder = null, Sprite checkMark = null, Color checkMarkColor = new Color())
        {
            //get our original toggle and instantiate
            Toggle original = Resources.FindObjectsOfTypeAll<Toggle>().Last(x => x.name == "FavoriteToggle");
            // Same lookup rule as the buttons: the last loaded Toggle named FavoriteToggle, and
            // Last throws if there is none.
            Toggle copy = GameObject.Instantiate(original, parent, false);
            copy.name = name;

            //set position
            (copy.transform as RectTransform).anchorMin = new Vector2(0.5f, 0.5f);
            (copy.transform as RectTransform).anchorMax = new Vector2(0.5f, 0.5f);
            (copy.transform as RectTransform).anchoredPosition = anchoredPosition;
            (copy.transform as RectTransform).sizeDelta = sizeDelta;

            //update images
            if (placeHolder != null)
            {
                // A null sprite keeps the template's image; when a sprite is given, the
                // Placeholder or Checkmark child must exist, or Find returns null and this throws.
                copy.transform.Find("Placeholder").GetComponentInChildren<ImageView>().sprite = placeHolder;
            }
            if (checkMark != null)
            {
                copy.transform.Find("Checkmark").GetComponentInChildren<ImageView>().sprite = checkMark;
            }
            // The default Color is (0, 0, 0, 0), so passing fully transparent black counts as no
            // color and the template's checkmark color stays.
            if (checkMarkColor != default)
            {
                copy.transform.Find("Checkmark").GetComponentInChildren<ImageView>().color = checkMarkColor;
            }

            //bind the toggle
            ToggleBinder binder = new ToggleBinder();
            // Wires onToggle, which defaults to null, to the copy through a new ToggleBinder.
            binder.AddBinding(copy, onToggle);


            return copy;
        }

        /// <summary>
        /// Create a modified DelayActionButton to act as a toggle
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="name"></param>
        /// <param name="anchoredPosition"></param>
        /// <param name="sizeDelta"></param>
        /// <param name="onClick"></param>
        /// <param name="buttonText"></param>
        /// <returns></returns>
        public static Button CreateBorderToggleButton(this RectTransform parent, string name, Vector2 anchoredPosition, Vector2 sizeDelta, UnityEngine.Events.UnityAction onClick = null, string buttonText = "BUTTON")
        {
            // The template is the last loaded Button named Ok, matched ignoring case; Last throws
            // if none is loaded.
            Button original = Resources.FindObjectsOfTypeAll<Button>().Last(x => string.Equals(x.name, "Ok", StringComparison.OrdinalIgnoreCase));
            Button copy = GameObject.Instantiate(original, parent, false);
            (copy.transform as RectTransform).anchorMin = new Vector2(0.5f, 0.5f);
            (copy.transform as RectTransform).anchorMax = new Vector2(0.5f, 0.5f);

            copy.SetButtonTextSize(5f);
            // buttonText replaces the template's label and defaults to BUTTON.
            ButtonExtensions.SetButtonText(copy, buttonText);
            copy.name = name;

            //can remove these for a toggle version
            copy.transform.Find("BGHighlight").gameObject.SetActive(false);

            (copy.transform as RectTransform).anchoredPosition = anchoredPosition;
            (copy.transform as RectTransform).sizeDelta = sizeDelta;

            copy.onClick.RemoveAllListeners();
            if (onClick != null) copy.onClick.AddListener(onClick);
            return copy;
        }

        /// <summary>
        /// Create a new BorderButton to act as a standard button
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="name"></param>
        /// <param name="anchoredPosition"></param>
        /// <param name="sizeDelta"></param>
        /// <param name="onClick"></param>
        /// <param name="buttonText"></param>
        /// <returns></returns>
        public static Button CreateBorderButton(this RectTransform parent, string name, Vector2 anchoredPosition, Vector2 sizeDelta, UnityEngine.Events.UnityAction onClick = null, string buttonText = "BUTTON")
        {
            // Works like CreateBorderToggleButton, except that the template is the last loaded
            // Button named Q, ignoring case, and its BGHighlight child stays active.
            Button original = Resources.FindObjectsOfTypeAll<Button>().Last(x => string.Equals(x.name, "Q", StringComparison.OrdinalIgnoreCase));
            Button copy = GameObject.Instantiate(original, parent, false);
            (copy.transform as RectTransform).anchorMin = new Vector2(0.5f, 0.5f);
            (copy.transform as RectTransform).anchorMax = new Vector2(0.5f, 0.5f);

            copy.SetButtonTextSize(5f);
            ButtonExtensions.SetButtonText(copy, buttonText);
            copy.name = name;

            (copy.transform as RectTransform).anchoredPosition = anchoredPosition;
            (copy.transform as RectTransform).sizeDelta = sizeDelta;

            copy.onClick.RemoveAllListeners();
            if (onClick != null) copy.onClick.AddListener(onClick);
            return copy;
        }

        /// <summary>
        /// Clones the template named by buttonTemplate, matched ignoring case with the last match
        /// taken. It keeps the template's text mesh, styles it and lets a content size fitter set
        /// the height.
        /// </summary>
        public static Button CreateUIButton(this RectTransform parent, string name, string buttonTemplate, Vector2 anchoredPosition, Vector2 sizeDelta, UnityEngine.Events.UnityAction onClick = null, string buttonText = "BUTTON", Sprite icon = null, bool removeStroke = false)
        {

            //create button base
            Button original = Resources.FindObjectsOfTypeAll<Button>().Last(x => string.Equals(x.name, buttonTemplate, StringComparison.OrdinalIgnoreCase));
            // FindObjectsOfTypeAll also returns inactive objects, so the template may be inactive,
            // and the clone is activated explicitly.
            Button button = GameObject.Instantiate(original, parent, false);
            button.gameObject.SetActive(true);
            button.name = name;
            button.interactable = true;

            // destroy text if it has it
            LocalizedTextMeshProUGUI destroyText = button.GetComponentInChildren<LocalizedTextMeshProUGUI>();
            // Removing the localization component leaves the plain text mesh for SetButtonText to
            // fill at the end; a template without one is accepted.
            if (destroyText != null) GameObject.Destroy(destroyText);

            //add components container and comp
            ExternalComponents externalComponents = button.gameObject.AddComponent<ExternalComponents>();
            // The template must have a TextMeshProUGUI child, because a null result throws on the
            // next line. Rich text is enabled so tags in buttonText are rendered.
            TMPro.TextMeshProUGUI textMesh = button.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            textMesh.richText = true;
            externalComponents.components.Add(textMesh);

            // Removing the Content LayoutElement drops the template's layout size overrides; Find
            // must still locate a Content child or this throws.
            LayoutElement destroyLayout = button.transform.Find("Content").GetComponent<LayoutElement>();
            if (destroyLayout != null) GameObject.Destroy(destroyLayout);

            //content fitters
            ContentSizeFitter contentSizeFitter = button.gameObject.AddComponent<ContentSizeFitter>();
            // Height follows the content's preferred height at layout time and replaces the
            // sizeDelta.y set below, while the width stays at sizeDelta.x.
            contentSizeFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            contentSizeFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

            //layout group
            LayoutGroup layoutGroup = button.GetComponentInChildren<LayoutGroup>();
            // A template without a child layout group simply skips this registration.
            if (layoutGroup != null) externalComponents.components.Add(layoutGroup);

            //onEvent
            button.onClick.RemoveAllListeners();
            if (onClick != null) button.onClick.AddListener(onClick);

            //button stylin
            RectTransform rt = button.transform as RectTransform;
            rt.anchorMin = new Vector2(.5f, .5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = anchoredPosition;
            rt.sizeDelta = sizeDelta;
            // The text is set last, after the localization component has been scheduled for
            // removal.
            ButtonExtensions.SetButtonText(button, buttonText);

            return button;
        }

        /// <summary>
        /// Centers both anchors in the parent, so anchoredPosition is an offset from the parent's
        /// center: (0, 10) puts the pivot 10 units above it.
        /// </summary>
        public static void SetAnchoredPosition(this RectTransform rect, Vector2 anchoredPosition)
        {
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = anchoredPosition;
        }

        /// <summary>
        /// Stretches rt over a fraction of its parent, with anchors running from (x, y) to (x + w,
        /// y + h); for example 0.1, 0.2, 0.5, 0.3 gives (0.1, 0.2) to (0.6, 0.5). A zero sizeDelta
        /// and anchoredPosition make it fill that area exactly, with the pivot on the top edge at
        /// horizontal place pivotx.
        /// </summary>
        public static void SetPosition(this RectTransform rt, float x, float y, float w, float h, float pivotx)
        {
            rt.anchorMin = new Vector2(x, y);
            rt.anchorMax = new Vector2(x + w, y + h);
            rt.pivot = new Vector2(pivotx, 1f);
            rt.sizeDelta = Vector2.zero;
            rt.anchoredPosition = Vector2.zero;
        }


        /// <summary>
        /// Each call adds another HoverHint to the parent's GameObject; when the cache is empty,
        /// First throws if no HoverHintController is loaded.
        /// </summary>
        public static HoverHint AddHintText(this RectTransform parent, string text)
        {
            //this one is reused everywhere
            if (_hoverHintController == null) _hoverHintController = Resources.FindObjectsOfTypeAll<HoverHintController>().First();

            HoverHint hoverHint = parent.gameObject.AddComponent<HoverHint>();
            hoverHint.text = text;
            // The shared controller is written into the hint's private _hoverHintController field
            // by reflection through IPA's SetField.
            hoverHint.SetField("_hoverHintController", _hoverHintController);
            return hoverHint;
        }
    }
}
