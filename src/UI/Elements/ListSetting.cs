using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Versus.UI.Elements
{
    /// <summary>
    /// A value picked from a list with a previous and a next button. onChange gets the new index,
    /// and only when the player changes it; disabling the component stops changes.
    /// </summary>
    public class ListSetting : MonoBehaviour
    {
        private List<object> _values;
        private Action<int> _onChange;
        private TextMeshProUGUI _text;
        private Button _dec, _inc;
        private int _index;

        public int Index => _index;
        public object Value => _values[_index];

        public static GameObject CreateObject(RectTransform parent, List<object> values, Action<int> onChange)
        {
            var go = new GameObject("VersusListSetting", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var setting = go.AddComponent<ListSetting>();
            setting._values = values;
            setting._onChange = onChange;
            setting._text = NewChild(go, "ValueText").AddComponent<TextMeshProUGUI>();
            setting._dec = NewChild(go, "DecButton").AddComponent<Button>();
            setting._inc = NewChild(go, "IncButton").AddComponent<Button>();
            setting._dec.onClick.AddListener(() => setting.Change(-1));
            setting._inc.onClick.AddListener(() => setting.Change(1));
            setting.SetIdx(0);
            return go;
        }

        private static GameObject NewChild(GameObject parent, string name)
        {
            var child = new GameObject(name, typeof(RectTransform));
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        public void SetIdx(int idx)
        {
            if (_values.Count == 0) return;
            _index = Math.Max(0, Math.Min(idx, _values.Count - 1));
            _text.text = _values[_index].ToString();
            _dec.interactable = enabled && _index > 0;
            _inc.interactable = enabled && _index < _values.Count - 1;
        }

        private void Change(int step)
        {
            if (!enabled || _values.Count == 0) return;
            SetIdx(_index + step);
            _onChange?.Invoke(_index);
        }

        public void OnEnable()
        {
            if (_values != null) SetIdx(_index);
        }

        public void OnDisable()
        {
            if (_dec != null) _dec.interactable = false;
            if (_inc != null) _inc.interactable = false;
        }
    }
}
