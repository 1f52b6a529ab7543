/*
 * Wraps the game's SimpleTextDropdown as a picker over arbitrary objects, each shown by its
 * ToString text. Create clones the game's dropdown once into a cached hidden prefab, instantiates
 * a copy per call, wires its raycaster and modal container through reflection, sets the label,
 * then attaches this component and runs Setup. Setup hooks the selection event, pushes
 * associatedValue into the selection and fills the texts. Later picks update index, raise
 * SelectedIndexChanged and, when updateOnChange is set, copy the pick into associatedValue.
 */
using BeatSaberMarkupLanguage;
using BeatSaberMarkupLanguage.Components;
using BeatSaberMarkupLanguage.Parser;
using HMUI;
using IPA.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Versus.Misc;
using Versus.UI.ViewControllers;
using VRUIControls;
using Zenject;
using static IPA.Utilities.ReflectionUtil;

namespace Versus.UI.Elements
{
  public class DropDownList : MonoBehaviour
  {
    private int index;

    public int SelectedIndex
    {
      get { return index; }
    }

    public System.Action<int> SelectedIndexChanged;

    public object Value
    {
      get
      {
        // Clamps index first: with five values an index of 7 becomes 4 and -3 becomes 0.
        ValidateRange();
        return values[index];
      }
      set
      {
        // Matches by Equals; a value not in the list selects the first entry.
        index = values.IndexOf(value);
        if (index < 0)
        {
          index = 0;
        }
        dropdown.SelectCellWithIdx(index);
      }
    }

    public object associatedValue;
    public bool updateOnChange = false;

    /// <summary>
    /// Moves the selection without a range check and without raising SelectedIndexChanged.
    /// </summary>
    public void SetIdx(int idx)
    {
      index = idx;
      dropdown.SelectCellWithIdx(index);
    }

    public void Setup()
    {
      dropdown.didSelectCellWithIdxEvent += OnSelectIndex;
      // Runs before UpdateChoices, so the selected cell is set before the texts are filled.
      ReceiveValue();
      UpdateChoices();
      gameObject.SetActive(true);
    }

    public List<object> values = new List<object>();
    public void UpdateChoices()
    {
      dropdown.SetTexts(values.Select(x => x.ToString()).ToList());
    }

    public SimpleTextDropdown dropdown;

    private void OnSelectIndex(DropdownWithTableView tableView, int index)
    {
      this.index = index;
      // Listeners see the new index before associatedValue is updated.
      SelectedIndexChanged?.Invoke(index);
      if (updateOnChange)
      {
        ApplyValue();
      }
    }

    public void ApplyValue()
    {
      // Replaces only this field; a null associatedValue stays null, so nothing is applied until
      // one is assigned.
      if (associatedValue != null) { associatedValue = Value; }
    }

    public void ReceiveValue()
    {
      if (associatedValue != null) { Value = associatedValue; }
    }

    private void ValidateRange()
    {
      if (index >= values.Count)
      {
        index = values.Count - 1;
      }
      if (index < 0)
      {
        index = 0;
      }
    }

    private void UpdateState()
    {

    }

    private static GameObject prefab;
    public static GameObject Create(Transform parent, string text, List<object> initialList = null, Action<int> onSelected = null)
    {

      if (prefab == null)
      {
        // The prefab is cloned under the first caller's parent, kept inactive and reused by every
        // later call.
        prefab = GameObject.Instantiate(Resources.FindObjectsOfTypeAll<SimpleTextDropdown>().Last(x => x.transform?.parent?.name == "NormalLevels").transform.parent.gameObject, parent, false);
        prefab.SetActive(false);
        prefab.name = "VersusDropDownListPrefab";
      }

      GameObject dropdown = GameObject.Instantiate(prefab, parent, false);
      // Spaces are stripped from the label, so "Song Type" gives "VersusDropDownListSongType".
      dropdown.name = $"VersusDropDownList{text.Replace(" ", "")}";

      var inst = dropdown.GetComponentInChildren<SimpleTextDropdown>();
      inst.name = $"VersusDropdown{text.Replace(" ", "")}";
      inst.GetComponentInChildren<VRGraphicRaycaster>(true).SetField("_physicsRaycaster", BeatSaberUI.PhysicsRaycasterWithCache);
      inst.GetComponentInChildren<ModalView>(true).SetField("_container", BeatSaberUI.DiContainer);


      var tableView = inst.GetField<TableView, DropdownWithTableView>("_tableView");
      if (tableView != null)
      {
        foreach (var cell in tableView.GetComponentsInChildren<SimpleTextTableCell>())
        {
          cell.text = string.Empty;
        }
      }

      var components = inst.gameObject.AddComponent<ExternalComponents>().components;
      // Label
      var textObject = dropdown.transform.Find("Label").gameObject;
      // Removes the localization component so the label keeps the given text.
      GameObject.Destroy(textObject.GetComponent<Polyglot.LocalizedTextMeshProUGUI>());
      var textMesh = textObject.GetComponent<CurvedTextMeshPro>();
      textMesh.text = text;
      components.Add(textMesh);

      var layout = dropdown.AddComponent<LayoutElement>();
      layout.preferredHeight = 8f;
      layout.preferredWidth = 90;
      components.Add(layout);


      var dropDownList = inst.gameObject.AddComponent<DropDownList>();
      dropDownList.dropdown = inst;
      inst.gameObject.SetActive(true);

      dropdown.SetActive(true);

      // Without an initialList, Setup reads the empty values list.
      if (initialList != null)
      {
        dropDownList.values = initialList;
      }

      if (onSelected != null)
      {
        dropDownList.SelectedIndexChanged += onSelected;
      }

      dropDownList.Setup();
      return dropdown;
    }
  }
}
