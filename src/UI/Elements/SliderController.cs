/*
 * Builds a slider setting row by cloning the game's boolean settings row, copying its switch
 * controller into a SliderController through ReflectionHelper, stripping the value text and both
 * buttons, and adding a CustomSlider around a cloned TimeSlider. Init must run after Create and
 * after GetValue and SetValue are subscribed: it reads the starting value, positions the scrollbar
 * and hooks its change event. From then on, each scrollbar move is converted from a percentage to
 * a value in CustomSlider, passed to SetValue, and the displayed text is rewritten.
 */
using BeatSaberMarkupLanguage.Parser;
using HMUI;
using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Versus.Extensions;
using Versus.Misc;

namespace Versus.UI.Elements
{
  public class SliderController : IncDecSettingsController
  {
    private float _min;
    private float _max;
    private bool _intValues;
    private CustomSlider _sliderInst;
    private TextMeshProUGUI _textInst;

    private float lastVal;

    public static SliderController Create(Transform transform, string name, string hintText, float min, float max, float increment, bool intValues)
    {
      GameObject sliderObj = GameObject.Instantiate(Resources.FindObjectsOfTypeAll<BoolSettingsController>().FirstOrDefault().gameObject, transform);
      sliderObj.name = name;
      SwitchSettingsController switchSettings = sliderObj.GetComponent<SwitchSettingsController>();

      var controller = (SliderController)ReflectionHelper.CopyComponent(switchSettings, typeof(IncDecSettingsController), typeof(SliderController), sliderObj);
      GameObject.DestroyImmediate(switchSettings);

      var valPicker = controller.transform.Find("ValuePicker");

      GameObject.Destroy(valPicker.GetComponentsInChildren<TextMeshProUGUI>().First().transform.parent.gameObject);

      GameObject.Destroy(valPicker.GetComponentsInChildren<Button>().First().gameObject);
      GameObject.Destroy(valPicker.GetComponentsInChildren<Button>().Last().gameObject);

      var sInst = controller.gameObject.AddComponent<CustomSlider>();
      // Skips sliders named VPUISlider or BSMLSlider; the first is the name given to these clones
      // below, so a new row never copies an earlier one.
      sInst.Scrollbar = GameObject.Instantiate(Resources.FindObjectsOfTypeAll<TimeSlider>().Where(s => s.name != "VPUISlider" && s.name != "BSMLSlider").First(), valPicker, false);
      sInst.Scrollbar.name = "VPUISlider";
      sInst.Scrollbar.GetComponentInChildren<TextMeshProUGUI>().enableWordWrapping = false;
      var rect = sInst.Scrollbar.transform as RectTransform;
      rect.anchorMin = new Vector2(0.35f, 0.4f);
      rect.anchorMax = new Vector2(1.54f, 1.1f);
      rect.sizeDelta = new Vector2(0f, 0f);
      // The cast truncates: min 0, max 10, increment 0.5 gives 20 + 1 = 21 steps.
      sInst.Scrollbar.numberOfSteps = (int)((max - min) / increment) + 1;

      sInst.MinValue = sInst.Scrollbar.minValue = min;
      sInst.MaxValue = sInst.Scrollbar.maxValue = max;
      sInst.IsIntValue = intValues;

      var text = controller.gameObject.GetComponentInChildren<TextMeshProUGUI>();
      text.text = name;
      if (hintText != string.Empty)
      {
        text.AddHintText(hintText);
      }
      // The stored bounds feed GetInitValue and the integer flooring in ApplyValue and
      // TextForValue.
      controller.SetValues(min, max, intValues);
      controller.gameObject.GetComponent<LayoutElement>().preferredWidth = 90f;
      return controller;
    }

    public void SetLabelText(string text) => gameObject.GetComponentInChildren<TMPro.TMP_Text>().text = text;

    public bool IsInitialized { get; set; } = false;
    public void Init()
    {
      _sliderInst = transform.GetComponent<CustomSlider>();
      _sliderInst.CurrentValue = GetInitValue();
      lastVal = GetInitValue();
      _textInst = _sliderInst.Scrollbar.GetComponentInChildren<TextMeshProUGUI>();
      _sliderInst.Scrollbar.normalizedValue = _sliderInst.GetPercentageFromValue(_sliderInst.CurrentValue);
      // Subscribed only after the initial position is set, so setup itself never reaches
      // ApplyValue through this handler.
      _sliderInst.Scrollbar.valueDidChangeEvent += ScrollbarValueChanged; ;
      IsInitialized = true;

      RefreshUI();
    }

    private void ScrollbarValueChanged(RangeValuesTextSlider arg1, float value)
    {
      _sliderInst.SetCurrentValueFromPercentage(value);
      ApplyValue(_sliderInst.CurrentValue);
      RefreshUI();
    }
    private IEnumerator SetInitialText()
    {
      yield return new WaitForFixedUpdate();
      RefreshUI();

      // wait for next BSML update, then set texts again to make sure the correct values are displayed
      yield return new WaitForSeconds(0.1f);
      RefreshUI();
    }

    private void RefreshUI()
    {
      _textInst.text = TextForValue(_sliderInst.CurrentValue);
    }

    /// <summary>
    /// Empty because Create removes the buttons; only the slider changes the value.
    /// </summary>
    protected override void IncButtonPressed()
    {
    }

    protected override void DecButtonPressed()
    {
    }

    public void SetValues(float min, float max, bool intValues)
    {
      _min = min;
      _max = max;
      _intValues = intValues;
    }

    public delegate float GetFloat();

    public delegate void SetFloat(float value);

    public event GetFloat GetValue;
    public event SetFloat SetValue;

    protected float GetInitValue()
    {
      // With no subscriber the slider starts at _min; with several, the last handler's return
      // value is used.
      float value = 0;
      if (GetValue == null)
        value = _min;
      else
        value = GetValue();
      return value;
    }

    protected void ApplyValue(float value)
    {
      lastVal = value;
      // In integer mode listeners get the floor, e.g. 3.7 gives 3 and -2.5 gives -3, while lastVal
      // keeps the raw value.
      SetValue?.Invoke(_intValues ? (float)System.Math.Floor(lastVal) : lastVal);
    }

    protected string TextForValue(float value)
    {
      if (_intValues)
      {
        // Floors, then formats with group separators, e.g. 1234.9 shows as "1,234" in an English
        // culture; non-integer mode keeps one decimal, e.g. 2.46 shows "2.5".
        return System.Math.Floor(value).ToString("N0");
      }
      return value.ToString("N1");
    }
  }
}
