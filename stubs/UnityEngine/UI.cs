// Stand-in for UnityEngine.UI, UnityEngine.Events and UnityEngine.XR: the UI components the plugin
// creates, clones and clicks. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void RemoveListener(UnityAction call) => _calls.Remove(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke() { foreach (var c in _calls.ToList()) c(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _calls.Remove(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke(T0 arg) { foreach (var c in _calls.ToList()) c(arg); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        /// <summary>
        /// material stays null until set in this stub, whereas Unity's Graphic.material getter
        /// falls back to the default UI material when none is assigned.
        /// </summary>
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public bool raycastTarget { get; set; } = true;
    }
    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
        public bool useSpriteMesh { get; set; }
        public Type type { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        /// <summary>What a player's click does: nothing while the button can't be pressed.</summary>
        public void Press() { if (interactable && isActiveAndEnabled) onClick.Invoke(); }
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        private bool _isOn;
        public bool isOn
        {
            get => _isOn;
            set { if (_isOn == value) return; _isOn = value; onValueChanged.Invoke(value); }
        }
        public void SetIsOnWithoutNotify(bool value) => _isOn = value;
    }

    public class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
    }
    public class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandHeight { get; set; }
        public bool childForceExpandWidth { get; set; }
    }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class LayoutElement : UIBehaviour
    {
        public float preferredHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public class ScrollRect : UIBehaviour
    {
        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
    }

    public class RectMask2D : UIBehaviour { }
}

namespace UnityEngine.XR
{
    [Flags]
    public enum InputDeviceCharacteristics : uint { None = 0, HeadMounted = 1, Controller = 64 }

    public struct InputDevice
    {
        public string name { get; internal set; }
        public InputDeviceCharacteristics characteristics { get; internal set; }
    }

    public static class InputDevices
    {
        /// <summary>The headset the host says is attached.</summary>
        public static readonly List<InputDevice> Attached = new List<InputDevice>();
        public static void GetDevices(List<InputDevice> inputDevices) { inputDevices.Clear(); inputDevices.AddRange(Attached); }
        public static void Attach(string name) => Attached.Add(new InputDevice { name = name, characteristics = InputDeviceCharacteristics.HeadMounted });
    }

    public static class XRDevice
    {
        public static bool isPresent => InputDevices.Attached.Count > 0;
        /// <summary>
        /// This stub reports a fixed 90 whenever any device is attached, where Unity reports the
        /// headset's own refresh rate.
        /// </summary>
        public static float refreshRate => isPresent ? 90f : 0f;
    }

    public static class XRSettings
    {
        /// <summary>
        /// Settable here so the host can set it; in Unity loadedDeviceName is read-only and names
        /// the XR device actually loaded.
        /// </summary>
        public static string loadedDeviceName { get; set; } = "";
    }
}
