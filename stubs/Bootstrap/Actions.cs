// Stand-in for the player: the actions the Host reads from standard input, one a line, and what the
// screen shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BeatSaberMarkupLanguage.Components;
using BeatSaberMarkupLanguage.MenuButtons;
using HMUI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Stubs
{
    public partial class GameHost
    {
        private GameObject _settingsPage;

        /// <summary>Carries out one action; false at quit.</summary>
        public bool Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return true;
            var space = line.IndexOf(' ');
            var verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            var arg = space < 0 ? "" : line.Substring(space + 1).Trim();
            try
            {
                switch (verb)
                {
                    case "quit": case "exit": return false;
                    case "show": Output(Show()); break;
                    case "wait": Wait(double.Parse(arg, CultureInfo.InvariantCulture)); break;
                    case "click": Click(arg); break;
                    case "back": Back(); break;
                    case "row": { var p = arg.Split(' '); Row(int.Parse(p[p.Length - 1]), p.Length > 1 ? p[0] : null); break; }
                    case "pick": { var i = arg.LastIndexOf(' '); Pick(arg.Substring(0, i), int.Parse(arg.Substring(i + 1))); break; }
                    case "settings": OpenSettings(); break;
                    case "set": { var i = arg.IndexOf(' '); SetValue(arg.Substring(0, i), arg.Substring(i + 1)); break; }
                    default:
                        if (!ExecuteGame(verb, arg)) Output($"unknown action: {verb}");
                        break;
                }
            }
            catch (Exception e)
            {
                Output($"action failed: {e.GetBaseException().Message}");
                if (Environment.GetEnvironmentVariable("HOST_TRACE") != null) Output(e.ToString());
            }
            Frames(3);
            return true;
        }

        partial void GameAction(string verb, string arg, ref bool handled);
        private bool ExecuteGame(string verb, string arg)
        {
            bool handled = false;
            GameAction(verb, arg, ref handled);
            return handled;
        }

        public FlowCoordinator Top => FlowCoordinator.Stack.LastOrDefault();

        /// <summary>Everything on screen: the screens of the top flow coordinator, the floating screens and the settings page.</summary>
        private IEnumerable<GameObject> OnScreen()
        {
            if (Top != null)
                foreach (var vc in Top.Screens().SelectMany(Flatten)) yield return vc.gameObject;
            foreach (var f in Resources.FindObjectsOfTypeAll<BeatSaberMarkupLanguage.FloatingScreen.FloatingScreen>().Where(f => f.gameObject.activeInHierarchy))
                yield return f.gameObject;
            if (_settingsPage) yield return _settingsPage;
        }

        /// <summary>A navigation controller shows its stack of view controllers.</summary>
        private static IEnumerable<ViewController> Flatten(ViewController vc) =>
            vc is NavigationController n ? new[] { vc }.Concat(n.ViewControllers.SelectMany(Flatten)) : new[] { vc };

        private IEnumerable<T> Visible<T>() where T : Component =>
            OnScreen().SelectMany(g => g.GetComponentsInChildren<T>()).Distinct();

        private static string Label(Button b)
        {
            var t = b.GetComponentInChildren<TextMeshProUGUI>();
            return t != null && t.text.Length > 0 ? t.text : b.name;
        }

        public void Click(string name)
        {
            if (Top == Scene.MainFlow)
            {
                var mod = MenuButtons.instance.buttons.FirstOrDefault(m => m.Text.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (mod != null)
                {
                    if (!mod.Interactable) { Output($"{mod.Text} can't be pressed now"); return; }
                    mod.OnClick();
                    return;
                }
                if (name.Equals("Solo", StringComparison.OrdinalIgnoreCase)) { Scene.MainMenu.__Press(MainMenuViewController.MenuButton.SoloFreePlay); return; }
            }
            var button = Visible<Button>().Where(b => b.isActiveAndEnabled)
                .FirstOrDefault(b => b.name.Equals(name, StringComparison.OrdinalIgnoreCase) || Label(b).Equals(name, StringComparison.OrdinalIgnoreCase));
            if (button != null)
            {
                if (!button.interactable) { Output($"{name} can't be pressed now"); return; }
                button.Press();
                return;
            }
            var toggle = Visible<Toggle>().Where(t => t.isActiveAndEnabled).FirstOrDefault(t => t.name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (toggle != null)
            {
                if (!toggle.interactable) { Output($"{name} can't be pressed now"); return; }
                toggle.isOn = !toggle.isOn;
                return;
            }
            Output($"no button '{name}' on screen");
        }

        public void Back()
        {
            if (_settingsPage) { UnityEngine.Object.Destroy(_settingsPage); _settingsPage = null; return; }
            if (Top == null || Top == Scene.MainFlow || !Top.showBackButton) { Output("there is no back button"); return; }
            Top.__PressBack();
        }

        /// <summary>Selects a row of the first list on screen, or of the list on the given screen (main, left, right).</summary>
        public void Row(int n, string screen = null)
        {
            var root = screen == null || Top == null ? null : (screen.ToLowerInvariant() switch { "left" => Top.leftScreenViewController, "right" => Top.rightScreenViewController, _ => Top.mainViewController });
            var tables = root == null ? Visible<TableView>() : Flatten(root).SelectMany(v => v.GetComponentsInChildren<TableView>());
            var table = tables.FirstOrDefault(t => t.isActiveAndEnabled && t.dataSource != null) ?? throw new InvalidOperationException("no list on screen");
            table.__ClickRow(n);
        }

        /// <summary>Picks a row of a dropdown, found by its label or name.</summary>
        public void Pick(string dropdown, int index)
        {
            var d = Visible<SimpleTextDropdown>().FirstOrDefault(x =>
                x.name.Equals(dropdown, StringComparison.OrdinalIgnoreCase) ||
                (x.transform.parent?.GetComponentsInChildren<CurvedTextMeshPro>().Any(t => t.text.Equals(dropdown, StringComparison.OrdinalIgnoreCase)) ?? false))
                ?? throw new InvalidOperationException($"no dropdown '{dropdown}' on screen");
            d.__Pick(index);
        }

        public void OpenSettings()
        {
            var menu = BeatSaberMarkupLanguage.Settings.BSMLSettings.instance.menus.FirstOrDefault();
            if (menu.name == null) { Output("no mod settings"); return; }
            if (_settingsPage) UnityEngine.Object.Destroy(_settingsPage);
            _settingsPage = new GameObject("Settings: " + menu.name);
            BeatSaberMarkupLanguage.BSMLParser.instance.Parse(BeatSaberMarkupLanguage.Utilities.GetResourceContent(menu.assembly, menu.resource), _settingsPage, menu.host);
        }

        public void SetValue(string id, string value)
        {
            var v = _settingsPage?.GetComponentsInChildren<BSMLValue>().FirstOrDefault(x => x.id == id) ?? throw new InvalidOperationException($"no setting '{id}' on screen");
            v.Set(value);
        }

        public string Show()
        {
            var sb = new StringBuilder();
            if (_settingsPage)
            {
                sb.AppendLine($"== {_settingsPage.name}");
                foreach (var v in _settingsPage.GetComponentsInChildren<BSMLValue>()) sb.AppendLine($"  {v.label} [{v.id}] = {v.Text}");
                return sb.ToString().TrimEnd();
            }
            if (Top != null)
            {
                sb.AppendLine($"== {(Top.title.Length > 0 ? Top.title : Top.name)}{(Top.showBackButton ? "  (back)" : "")}");
                if (Top == Scene.MainFlow) sb.AppendLine("  [menu button] Solo");
                if (Top == Scene.MainFlow)
                    foreach (var m in MenuButtons.instance.buttons) sb.AppendLine($"  [mod button] {m.Text}{(m.Interactable ? "" : " (disabled)")}");
                foreach (var (screen, vc) in new[] { ("main", Top.mainViewController), ("left", Top.leftScreenViewController), ("right", Top.rightScreenViewController), ("bottom", Top.bottomScreenViewController) })
                    if (vc != null) Describe(sb, screen, vc.gameObject);
            }
            foreach (var f in Resources.FindObjectsOfTypeAll<BeatSaberMarkupLanguage.FloatingScreen.FloatingScreen>().Where(f => f.gameObject.activeInHierarchy))
                Describe(sb, "floating", f.gameObject);
            return sb.ToString().TrimEnd();
        }

        private static void Describe(StringBuilder sb, string screen, GameObject root)
        {
            sb.AppendLine($"-- {screen}: {root.name}");
            Walk(sb, root, 1);
        }

        private static void Walk(StringBuilder sb, GameObject go, int depth)
        {
            if (!go.activeSelf) return;
            string pad = new string(' ', depth * 2);
            var button = go.GetComponent<Button>();
            var toggle = go.GetComponent<Toggle>();
            var text = go.GetComponent<TMP_Text>();
            var table = go.GetComponent<TableView>();
            var dropdown = go.GetComponent<SimpleTextDropdown>();
            var categories = go.GetComponent<SelectLevelCategoryViewController>();
            if (categories != null)
                sb.AppendLine($"{pad}[categories] {string.Join(" | ", categories.shownCategories.Select(c => (c.levelCategory == categories.selectedLevelCategory ? "*" : "") + c.localizedKey))}");
            var levels = go.GetComponent<LevelCollectionTableView>();
            if (levels != null)
                foreach (var l in IPA.Utilities.ReflectionUtil.GetField<IPreviewBeatmapLevel[], LevelCollectionTableView>(levels, "_previewBeatmapLevels"))
                    sb.AppendLine($"{pad}[level] {l.songName} - {l.songAuthorName}");
            if (button != null)
            {
                var hint = go.GetComponent<HoverHint>();
                sb.AppendLine($"{pad}[button {go.name}] {Label(button)}{(button.interactable ? "" : " (disabled)")}{(hint != null && hint.text.Length > 0 ? $" - {hint.text}" : "")}");
                return;
            }
            if (toggle != null) sb.AppendLine($"{pad}[toggle {go.name}] {(toggle.isOn ? "on" : "off")}{(toggle.interactable ? "" : " (disabled)")}");
            if (dropdown != null)
            {
                sb.AppendLine($"{pad}[dropdown {go.name}] {(dropdown.selectedIndex >= 0 && dropdown.selectedIndex < dropdown.texts.Count ? dropdown.texts[dropdown.selectedIndex] : "-")} of {string.Join(" | ", dropdown.texts)}{(dropdown.enabled ? "" : " (disabled)")}");
                return;
            }
            if (text != null && text.enabled && text.text.Length > 0) sb.AppendLine($"{pad}{text.text.Replace("\n", " / ")}");
            if (table != null)
            {
                foreach (var cell in table.visibleCells.Where(c => c))
                {
                    var texts = cell.GetComponentsInChildren<TMP_Text>().Where(t => t.enabled && t.text.Length > 0).Select(t => t.text.Replace("\n", " "));
                    sb.AppendLine($"{pad}row {cell.idx}{(cell.selected ? "*" : "")}: {string.Join(" | ", texts)}");
                }
                return;
            }
            foreach (Transform child in go.transform) Walk(sb, child.gameObject, depth + 1);
            if (go.GetComponent<NavigationController>() is NavigationController nav)
                foreach (var vc in nav.ViewControllers.Where(v => !v.transform.IsChildOf(go.transform))) Walk(sb, vc.gameObject, depth + 1);
        }
    }
}
