// Stand-in for BeatSaberMarkupLanguage (BSML): a parser for the tags the plugin's views use, binding
// [UIComponent], [UIValue] (both ways) and [UIAction]; automatic view controllers; menu buttons; the
// mod settings menu; floating screens; and the helpers the plugin calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using HMUI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BeatSaberMarkupLanguage.Attributes
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)] public class UIValue : Attribute { public string id; public UIValue(string id) { this.id = id; } }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)] public class UIComponent : Attribute { public string id; public UIComponent(string id) { this.id = id; } }
    [AttributeUsage(AttributeTargets.Method)] public class UIAction : Attribute { public string id; public UIAction(string id) { this.id = id; } }
}

namespace BeatSaberMarkupLanguage.Parser
{
    public class BSMLParserParams
    {
        public readonly Dictionary<string, List<GameObject>> objectsWithTag = new Dictionary<string, List<GameObject>>();
        public readonly List<Components.BSMLValue> values = new List<Components.BSMLValue>();
    }
}

namespace BeatSaberMarkupLanguage.GameplaySetup
{
    public class GameplaySetup { }
}

namespace BeatSaberMarkupLanguage.Components
{
    public class ExternalComponents : MonoBehaviour { public List<Component> components = new List<Component>(); }
    public class ButtonIconImage : MonoBehaviour { public Image image; }

    /// <summary>A setting element bound to a host's [UIValue]: shows the value and writes what the player sets.</summary>
    public class BSMLValue : MonoBehaviour
    {
        public string id, kind, label;
        internal object host;
        internal MemberInfo member;
        internal IList<object> options;

        private Type ValueType => member is PropertyInfo p ? p.PropertyType : ((FieldInfo)member).FieldType;
        public object Value
        {
            get => member is PropertyInfo p ? p.GetValue(host) : ((FieldInfo)member).GetValue(host);
            set { if (member is PropertyInfo p) p.SetValue(host, value); else ((FieldInfo)member).SetValue(host, value); }
        }

        public string Text
        {
            get
            {
                var v = Value;
                return v is Color c ? "#" + ColorUtility.ToHtmlStringRGB(c) : Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Sets the value from the player's text, as the tag's control would.</summary>
        public void Set(string raw)
        {
            var t = ValueType;
            object v;
            if (options != null && options.Count > 0 && !(t == typeof(int) && kind == "increment-setting"))
                v = options.FirstOrDefault(o => string.Equals(o.ToString(), raw, StringComparison.OrdinalIgnoreCase))
                    ?? options[int.Parse(raw, CultureInfo.InvariantCulture)];
            else if (t == typeof(bool)) v = raw == "1" || raw.Equals("true", StringComparison.OrdinalIgnoreCase) || raw.Equals("on", StringComparison.OrdinalIgnoreCase);
            else if (t == typeof(Color))
            {
                var h = raw.TrimStart('#');
                v = new Color(Convert.ToInt32(h.Substring(0, 2), 16) / 255f, Convert.ToInt32(h.Substring(2, 2), 16) / 255f, Convert.ToInt32(h.Substring(4, 2), 16) / 255f);
            }
            else if (t.IsEnum) v = Enum.Parse(t, raw, true);
            else if (t == typeof(string)) v = raw;
            else v = Convert.ChangeType(raw, t, CultureInfo.InvariantCulture);
            Value = v;
        }
    }
}

namespace BeatSaberMarkupLanguage.ViewControllers
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ViewDefinitionAttribute : Attribute { public string Definition; public ViewDefinitionAttribute(string definition) { Definition = definition; } }

    public class BSMLAutomaticViewController : ViewController
    {
        protected override void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling)
        {
            if (!firstActivation) return;
            var def = GetType().GetCustomAttribute<ViewDefinitionAttribute>();
            if (def != null) BSMLParser.instance.Parse(Utilities.GetResourceContent(GetType().Assembly, def.Definition), gameObject, this);
        }
    }
}

namespace BeatSaberMarkupLanguage.MenuButtons
{
    public class MenuButton
    {
        public string Text { get; }
        public string HoverHint { get; }
        public Action OnClick { get; }
        public bool Interactable { get; set; } = true;
        public MenuButton(string text, string hoverHint, Action onClick) { Text = text; HoverHint = hoverHint; OnClick = onClick; }
    }

    public class MenuButtons
    {
        public static MenuButtons instance { get; } = new MenuButtons();
        public readonly List<MenuButton> buttons = new List<MenuButton>();
        public void RegisterButton(MenuButton b) { if (!buttons.Contains(b)) buttons.Add(b); }
        public void UnregisterButton(MenuButton b) => buttons.Remove(b);
    }
}

namespace BeatSaberMarkupLanguage.Settings
{
    public class BSMLSettings
    {
        public static BSMLSettings instance { get; } = new BSMLSettings();
        public readonly List<(string name, string resource, object host, Assembly assembly)> menus = new List<(string, string, object, Assembly)>();
        public void AddSettingsMenu(string name, string resource, object host)
        {
            if (menus.Any(m => m.name == name)) return;
            menus.Add((name, resource, host, Assembly.GetCallingAssembly()));
        }
    }
}

namespace BeatSaberMarkupLanguage.FloatingScreen
{
    public class FloatingScreen : MonoBehaviour
    {
        public static FloatingScreen CreateFloatingScreen(Vector2 screenSize, bool createHandle, Vector3 position, Quaternion rotation)
        {
            var s = new GameObject("FloatingScreen").AddComponent<FloatingScreen>();
            ((RectTransform)s.transform).sizeDelta = screenSize;
            s.transform.position = position;
            return s;
        }
    }
}

namespace BeatSaberMarkupLanguage
{
    using BeatSaberMarkupLanguage.Attributes;
    using BeatSaberMarkupLanguage.Components;
    using BeatSaberMarkupLanguage.Parser;

    public static class Utilities
    {
        public static string GetResourceContent(Assembly assembly, string resource)
        {
            using var s = assembly.GetManifestResourceStream(resource) ?? throw new FileNotFoundException(resource);
            using var r = new StreamReader(s);
            return r.ReadToEnd();
        }

        public static class ImageResources
        {
            private static Material _noGlow;
            public static Material NoGlowMat => _noGlow ??= new Material { name = "UINoGlow" };
        }
    }

    public static class BeatSaberUI
    {
        public static Zenject.DiContainer DiContainer { get; set; }
        public static PhysicsRaycasterWithCache PhysicsRaycasterWithCache { get; } = new PhysicsRaycasterWithCache();

        public static T CreateViewController<T>() where T : ViewController
        {
            var go = new GameObject(typeof(T).Name);
            go.SetActive(false);
            var vc = go.AddComponent<T>();
            DiContainer?.Inject(vc);
            return vc;
        }

        public static TextMeshProUGUI CreateText(RectTransform parent, string text, Vector2 anchoredPosition) => CreateText(parent, text, anchoredPosition, new Vector2(60, 10));
        public static TextMeshProUGUI CreateText(RectTransform parent, string text, Vector2 anchoredPosition, Vector2 sizeDelta)
        {
            var go = new GameObject("BSMLText");
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<CurvedTextMeshPro>();
            t.text = text;
            t.rectTransform.anchoredPosition = anchoredPosition;
            t.rectTransform.sizeDelta = sizeDelta;
            return t;
        }

        public static void SetButtonTextSize(this Button button, float fontSize)
        {
            var t = button.GetComponentInChildren<TextMeshProUGUI>(true);
            if (t != null) t.fontSize = fontSize;
        }
    }

    public class BSMLParser
    {
        public static BSMLParser instance { get; } = new BSMLParser();

        public BSMLParserParams Parse(string content, GameObject parent, object host = null)
        {
            var p = new BSMLParserParams();
            var root = XElement.Parse(content);
            Build(root, parent.transform, host, p);
            return p;
        }

        private static MemberInfo HostMember<TAttr>(object host, string id, Func<TAttr, string> idOf) where TAttr : Attribute
        {
            if (host == null || id == null) return null;
            const BindingFlags F = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            for (var t = host.GetType(); t != null; t = t.BaseType)
                foreach (var m in t.GetMembers(F | BindingFlags.DeclaredOnly))
                    if (m.GetCustomAttributes<TAttr>().Any(a => idOf(a) == id)) return m;
            return null;
        }

        private static object HostValue(object host, string id)
        {
            var m = HostMember<UIValue>(host, id, a => a.id);
            return m is PropertyInfo pi ? pi.GetValue(host) : (m as FieldInfo)?.GetValue(host);
        }

        private static void Build(XElement e, Transform parent, object host, BSMLParserParams p)
        {
            var tag = e.Name.LocalName;
            var go = new GameObject("BSML" + tag);
            go.transform.SetParent(parent, false);
            string A(string n) => e.Attribute(n)?.Value;
            Component main = null;
            switch (tag)
            {
                case "text":
                    var t = go.AddComponent<CurvedTextMeshPro>();
                    t.text = A("text") ?? "";
                    main = t;
                    break;
                case "button":
                case "action-button":
                case "primary-button":
                    var b = go.AddComponent<Button>();
                    var label = new GameObject("Text");
                    label.transform.SetParent(go.transform, false);
                    label.AddComponent<CurvedTextMeshPro>().text = A("text") ?? "";
                    var action = A("on-click");
                    if (action != null) b.onClick.AddListener(() => Invoke(host, action));
                    main = b;
                    break;
                case "raw-image": main = go.AddComponent<RawImage>(); break;
                case "image": main = go.AddComponent<ImageView>(); break;
                case "modal":
                    main = go.AddComponent<ModalView>();
                    go.SetActive(false);
                    break;
                case "horizontal": main = go.AddComponent<HorizontalLayoutGroup>(); break;
                case "vertical": case "settings-container": case "scrollable-settings-container": main = go.AddComponent<VerticalLayoutGroup>(); break;
                case "toggle-setting": case "checkbox-setting": case "list-setting": case "dropdown-list-setting": case "increment-setting":
                case "slider-setting": case "string-setting": case "color-setting":
                    var v = go.AddComponent<BSMLValue>();
                    v.kind = tag; v.id = A("value"); v.label = A("text") ?? v.id; v.host = host;
                    v.member = HostMember<UIValue>(host, v.id, a => a.id) ?? throw new InvalidOperationException($"No UIValue '{v.id}' on {host?.GetType().Name}");
                    if (A("options") != null) v.options = HostValue(host, A("options")) as IList<object>;
                    p.values.Add(v);
                    main = v;
                    break;
                default: main = go.transform; break;
            }
            var id = A("id");
            if (id != null)
            {
                go.name = id;
                if (!p.objectsWithTag.TryGetValue(id, out var l)) p.objectsWithTag[id] = l = new List<GameObject>();
                l.Add(go);
                var m = HostMember<UIComponent>(host, id, a => a.id);
                if (m is FieldInfo f)
                {
                    object val = typeof(Component).IsAssignableFrom(f.FieldType) ? go.GetComponent(f.FieldType) : null;
                    if (val == null && f.FieldType == typeof(Transform)) val = go.transform;
                    f.SetValue(host, val);
                }
            }
            if (A("active") == "false") go.SetActive(false);
            foreach (var c in e.Elements()) Build(c, go.transform, host, p);
        }

        private static void Invoke(object host, string action)
        {
            var m = (MethodInfo)HostMember<UIAction>(host, action, a => a.id) ?? throw new InvalidOperationException($"No UIAction '{action}'");
            m.Invoke(host, null);
        }
    }
}
