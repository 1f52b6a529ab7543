// Stand-in for the game's UI library (HMUI), with TMPro, VRUIControls and Polyglot: view
// controllers, flow coordinators with their screens, tables, modals, dropdowns and hover hints.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Left = 257, Center = 514, Right = 516, Top = 258, Midline = 4610 }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TMP_Text : MaskableGraphic
    {
        private string _text = "";
        public virtual string text { get => _text; set => _text = value ?? ""; }
        public void SetText(string sourceText) => text = sourceText;
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool autoSizeTextContainer { get; set; }
        public bool enableWordWrapping { get; set; }
        public bool richText { get; set; } = true;
        public float fontSize { get; set; } = 4;
        public float lineSpacing { get; set; }
        public FontStyles fontStyle { get; set; }
    }
    public class TextMeshProUGUI : TMP_Text { }
}

namespace VRUIControls
{
    public class VRGraphicRaycaster : MonoBehaviour
    {
        private PhysicsRaycasterWithCache _physicsRaycaster;
    }
}

namespace Polyglot
{
    public class LocalizedTextMeshProUGUI : MonoBehaviour { }
    public class LocalizedHoverHint : MonoBehaviour { }
    public static class Localization
    {
        /// <summary>
        /// Unlike Polyglot, which reads its texts from localization tables for the chosen language,
        /// this stub knows one key only and returns any other key unchanged, so Get("X") gives "X".
        /// </summary>
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string> { ["BUTTON_PLAY"] = "PLAY" };
        public static string Get(string key) => Texts.TryGetValue(key, out var v) ? v : key;
    }
}

/// <summary>The game's segmented icon control (global namespace in the game).</summary>
public class IconSegmentedControl : MonoBehaviour
{
    public event Action<IconSegmentedControl, int> didSelectCellEvent;
    public int selectedCellNumber { get; private set; }
    public void SelectCellWithNumber(int cellNumber) { selectedCellNumber = cellNumber; }
    public void Click(int cellNumber) { selectedCellNumber = cellNumber; didSelectCellEvent?.Invoke(this, cellNumber); }
}

namespace HMUI
{
    public class CurvedTextMeshPro : TMPro.TextMeshProUGUI { }
    public class ImageView : Image { }
    public class Touchable : MonoBehaviour { }
    public class EventSystemListener : MonoBehaviour { }

    public class ViewController : MonoBehaviour
    {
        public enum AnimationType { None, In, Out }
        public enum AnimationDirection { Horizontal, Vertical }
        public delegate void DidActivateDelegate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling);
        public delegate void DidDeactivateDelegate(bool removedFromHierarchy, bool screenSystemDisabling);
        public event DidActivateDelegate didActivateEvent;
        public event DidDeactivateDelegate didDeactivateEvent;

        private bool _wasActivatedBefore;
        public RectTransform rectTransform => transform as RectTransform;
        public bool isInViewControllerHierarchy { get; private set; }
        public bool isActivated { get; private set; }
        internal FlowCoordinator flowCoordinator;

        protected virtual void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling) { }
        protected virtual void DidDeactivate(bool removedFromHierarchy, bool screenSystemDisabling) { }
        protected virtual void OnDestroy() { }

        /// <summary>Shows the view, as the screen system does when it is presented.</summary>
        public void __Activate(bool addedToHierarchy)
        {
            if (isActivated) return;
            bool first = !_wasActivatedBefore;
            _wasActivatedBefore = true;
            isActivated = true;
            if (addedToHierarchy) isInViewControllerHierarchy = true;
            gameObject.SetActive(true);
            DidActivate(first, addedToHierarchy, false);
            didActivateEvent?.Invoke(first, addedToHierarchy, false);
            if (this is NavigationController nav)
                foreach (var vc in nav.viewControllers.ToList()) vc.__Activate(addedToHierarchy);
        }

        public void __Deactivate(bool removedFromHierarchy)
        {
            if (!isActivated) return;
            if (this is NavigationController nav)
                foreach (var vc in nav.viewControllers.ToList()) vc.__Deactivate(removedFromHierarchy);
            isActivated = false;
            if (removedFromHierarchy) isInViewControllerHierarchy = false;
            DidDeactivate(removedFromHierarchy, false);
            didDeactivateEvent?.Invoke(removedFromHierarchy, false);
            gameObject.SetActive(false);
        }
    }

    public class NavigationController : ViewController
    {
        internal readonly List<ViewController> viewControllers = new List<ViewController>();
        public IReadOnlyList<ViewController> ViewControllers => viewControllers;
        /// <summary>The view controllers a scene puts in this navigation controller.</summary>
        public void ViewControllersForScene(params ViewController[] vcs) { viewControllers.Clear(); viewControllers.AddRange(vcs); }
    }

    public abstract class FlowCoordinator : MonoBehaviour
    {
        /// <summary>The presented flow coordinators, root first; the last is on screen.</summary>
        public static readonly List<FlowCoordinator> Stack = new List<FlowCoordinator>();

        private bool _wasActivatedBefore;
        private string _title = "";
        public string title => _title;
        public bool showBackButton { get; set; }
        public bool isActivated { get; private set; }
        public ViewController mainViewController { get; private set; }
        public ViewController leftScreenViewController { get; private set; }
        public ViewController rightScreenViewController { get; private set; }
        public ViewController bottomScreenViewController { get; private set; }
        public ViewController topScreenViewController { get; private set; }
        internal FlowCoordinator parent, child;

        protected abstract void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling);
        protected virtual void DidDeactivate(bool removedFromHierarchy, bool screenSystemDisabling) { }
        protected virtual void BackButtonWasPressed(ViewController topViewController) { }

        public IEnumerable<ViewController> Screens()
        {
            foreach (var vc in new[] { mainViewController, leftScreenViewController, rightScreenViewController, bottomScreenViewController, topScreenViewController })
                if (vc != null) yield return vc;
        }

        public ViewController topViewController
        {
            get
            {
                var vc = mainViewController;
                while (vc is NavigationController n && n.viewControllers.Count > 0) vc = n.viewControllers.Last();
                return vc;
            }
        }

        /// <summary>The back button of the screen system.</summary>
        public void __PressBack() => BackButtonWasPressed(topViewController);

        /// <summary>Presents this coordinator as the root of the screen system.</summary>
        public void __PresentAsRoot()
        {
            Stack.Clear();
            Stack.Add(this);
            Activate(true);
        }

        private void Activate(bool added)
        {
            bool first = !_wasActivatedBefore;
            _wasActivatedBefore = true;
            isActivated = true;
            gameObject.SetActive(true);
            DidActivate(first, added, false);
            foreach (var vc in Screens()) vc.__Activate(true);
        }

        private void Deactivate(bool removed)
        {
            foreach (var vc in Screens()) vc.__Deactivate(removed);
            isActivated = false;
            DidDeactivate(removed, false);
        }

        /// <summary>
        /// The title is only stored and animationType is ignored, whereas HMUI also shows the
        /// title, animated, in the screen system's title bar.
        /// </summary>
        protected void SetTitle(string value, ViewController.AnimationType animationType = ViewController.AnimationType.In) => _title = value ?? "";

        protected void ProvideInitialViewControllers(ViewController mainViewController, ViewController leftScreenViewController = null, ViewController rightScreenViewController = null, ViewController bottomScreenViewController = null, ViewController topScreenViewController = null)
        {
            foreach (var vc in Screens()) if (isActivated) vc.__Deactivate(true);
            this.mainViewController = mainViewController;
            this.leftScreenViewController = leftScreenViewController;
            this.rightScreenViewController = rightScreenViewController;
            this.bottomScreenViewController = bottomScreenViewController;
            this.topScreenViewController = topScreenViewController;
        }

        private void Replace(ViewController old, ViewController now)
        {
            if (old == now) return;
            if (old != null && isActivated) old.__Deactivate(true);
            if (now != null && isActivated) now.__Activate(true);
        }

        protected void SetLeftScreenViewController(ViewController viewController, ViewController.AnimationType animationType)
        { var old = leftScreenViewController; leftScreenViewController = viewController; Replace(old, viewController); }
        protected void SetRightScreenViewController(ViewController viewController, ViewController.AnimationType animationType)
        { var old = rightScreenViewController; rightScreenViewController = viewController; Replace(old, viewController); }

        protected void SetViewControllerToNavigationController(NavigationController navigationController, ViewController viewController)
            => SetViewControllersToNavigationController(navigationController, viewController);

        protected void SetViewControllersToNavigationController(NavigationController navigationController, params ViewController[] viewControllers)
        {
            foreach (var vc in navigationController.viewControllers.ToList())
                if (!viewControllers.Contains(vc)) vc.__Deactivate(true);
            navigationController.viewControllers.Clear();
            navigationController.viewControllers.AddRange(viewControllers);
            if (navigationController.isActivated) foreach (var vc in viewControllers) vc.__Activate(true);
        }

        protected void PushViewControllerToNavigationController(NavigationController navigationController, ViewController viewController)
        {
            navigationController.viewControllers.Add(viewController);
            if (navigationController.isActivated) viewController.__Activate(true);
        }

        protected void PopViewControllerFromNavigationController(NavigationController navigationController)
        {
            if (navigationController.viewControllers.Count < 2) return;
            var vc = navigationController.viewControllers.Last();
            navigationController.viewControllers.Remove(vc);
            vc.__Deactivate(true);
        }

        /// <summary>
        /// animationDirection, immediately and replaceTopViewController are ignored, and the child
        /// is on screen with finishedCallback already run before this returns. HMUI animates the
        /// change unless immediately is set and calls back when the transition ends.
        /// </summary>
        protected void PresentFlowCoordinator(FlowCoordinator flowCoordinator, Action finishedCallback = null, ViewController.AnimationDirection animationDirection = ViewController.AnimationDirection.Horizontal, bool immediately = false, bool replaceTopViewController = false)
        {
            foreach (var vc in Screens()) vc.__Deactivate(false);
            child = flowCoordinator;
            flowCoordinator.parent = this;
            Stack.Add(flowCoordinator);
            flowCoordinator.Activate(true);
            finishedCallback?.Invoke();
        }

        /// <summary>
        /// The animation arguments are ignored here too, and finishedCallback runs at once rather
        /// than after a transition as in HMUI.
        /// </summary>
        protected void DismissFlowCoordinator(FlowCoordinator flowCoordinator, ViewController.AnimationDirection animationDirection = ViewController.AnimationDirection.Horizontal, Action finishedCallback = null, bool immediately = false)
        {
            if (child != flowCoordinator) throw new InvalidOperationException($"{flowCoordinator.name} was not presented by {name}");
            if (flowCoordinator.child != null) flowCoordinator.DismissFlowCoordinator(flowCoordinator.child);
            flowCoordinator.Deactivate(true);
            Stack.Remove(flowCoordinator);
            flowCoordinator.parent = null;
            child = null;
            foreach (var vc in Screens()) vc.__Activate(false);
            finishedCallback?.Invoke();
        }
    }

    public class TableCell : MonoBehaviour
    {
        public string reuseIdentifier { get; set; }
        public int idx { get; internal set; }
        public bool selected { get; internal set; }
    }

    public class ScrollView : MonoBehaviour
    {
        private RectTransform _contentRectTransform;
        private RectTransform _viewport;
        public float position { get; private set; }
        public void PageUpButtonPressed() => position = Math.Max(0, position - 1);
        /// <summary>
        /// PageDown adds 1 with no upper bound and PageUp stops at 0, while the game's ScrollView
        /// moves by a page of the viewport and stays within the content.
        /// </summary>
        public void PageDownButtonPressed() => position += 1;
    }

    public class TableView : MonoBehaviour
    {
        public interface IDataSource
        {
            float CellSize();
            int NumberOfCells();
            TableCell CellForIdx(TableView tableView, int idx);
        }
        public class CellsGroup { }
        public enum ScrollPositionType { Beginning, Center, End }

        private CellsGroup[] _preallocatedCells;
        private bool _isInitialized;
        private ScrollView _scrollView;
        private IDataSource _dataSource;
        private readonly List<TableCell> _cells = new List<TableCell>();
        private readonly List<TableCell> _reusableCells = new List<TableCell>();
        private int _selected = -1;

        public event Action<TableView, int> didSelectCellWithIdxEvent;
        public IDataSource dataSource => _dataSource;
        public IReadOnlyList<TableCell> visibleCells => _cells;

        public void LazyInit() { _isInitialized = true; }
        public void SetDataSource(IDataSource newDataSource, bool reloadData)
        {
            _dataSource = newDataSource;
            if (reloadData) ReloadData();
        }

        /// <summary>Builds every row through the data source, as the table does for the rows in view.</summary>
        public void ReloadData()
        {
            if (!_isInitialized) LazyInit();
            foreach (var c in _cells) if (c && c.transform.parent == transform) { c.gameObject.SetActive(false); _reusableCells.Add(c); }
            _cells.Clear();
            if (_dataSource == null) return;
            int n = _dataSource.NumberOfCells();
            for (int i = 0; i < n; i++)
            {
                var cell = _dataSource.CellForIdx(this, i);
                if (cell == null) continue;
                cell.idx = i;
                cell.transform.SetParent(transform, false);
                cell.gameObject.SetActive(true);
                _cells.Add(cell);
            }
            if (_selected >= n) _selected = -1;
        }

        /// <summary>A cell an earlier reload put aside under this identifier, or null.</summary>
        public TableCell DequeueReusableCellForIdentifier(string identifier)
        {
            var cell = _reusableCells.FirstOrDefault(c => c && c.reuseIdentifier == identifier);
            _reusableCells.Remove(cell);
            return cell;
        }

        public void ClearSelection() { _selected = -1; foreach (var c in _cells) c.selected = false; }
        /// <summary>
        /// Empty body: the table never scrolls in this stub, unlike HMUI's TableView, which moves
        /// its scroll view to bring the cell into sight.
        /// </summary>
        public void ScrollToCellWithIdx(int idx, ScrollPositionType scrollPositionType, bool animated) { }
        public void SelectCellWithIdx(int idx, bool callbackTable = false)
        {
            _selected = idx;
            foreach (var c in _cells) c.selected = c.idx == idx;
            if (callbackTable) didSelectCellWithIdxEvent?.Invoke(this, idx);
        }
        /// <summary>A player's click on a row.</summary>
        public void __ClickRow(int idx) => SelectCellWithIdx(idx, true);
    }

    public class HoverHint : MonoBehaviour
    {
        private HoverHintController _hoverHintController;
        public string text { get; set; } = "";
    }

    public class HoverHintPanel : MonoBehaviour
    {
        public bool isShown { get; internal set; }
        public string text { get; internal set; }
    }

    public class HoverHintController : MonoBehaviour
    {
        private HoverHintPanel _hoverHintPanel;
        public void ShowHint(HoverHint hoverHint)
        {
            if (_hoverHintPanel == null) return;
            _hoverHintPanel.isShown = true;
            _hoverHintPanel.text = hoverHint.text;
        }
    }

    public class ModalView : MonoBehaviour
    {
        private Zenject.DiContainer _container;
        /// <summary>
        /// Showing and hiding only switch the game object on or off and ignore animated and
        /// moveToCenter. The game's modal animates in and out and calls finishedCallback when the
        /// animation ends, while here the callback runs at once.
        /// </summary>
        public void Show(bool animated) => gameObject.SetActive(true);
        public void Show(bool animated, bool moveToCenter, Action finishedCallback = null) { Show(animated); finishedCallback?.Invoke(); }
        public void Hide(bool animated) => gameObject.SetActive(false);
        public void Hide(bool animated, Action finishedCallback) { Hide(animated); finishedCallback?.Invoke(); }
    }

    public class DropdownWithTableView : MonoBehaviour
    {
        private TableView _tableView;
        public event Action<DropdownWithTableView, int> didSelectCellWithIdxEvent;
        public int selectedIndex { get; private set; }
        public void SelectCellWithIdx(int idx) { selectedIndex = idx; }
        /// <summary>A player picks a row of the open dropdown.</summary>
        public void __Pick(int idx) { if (!enabled) return; selectedIndex = idx; didSelectCellWithIdxEvent?.Invoke(this, idx); }
    }

    public class SimpleTextDropdown : DropdownWithTableView
    {
        private readonly List<string> _texts = new List<string>();
        public IReadOnlyList<string> texts => _texts;
        public void SetTexts(IReadOnlyList<string> texts) { _texts.Clear(); _texts.AddRange(texts); }
    }

    public class SimpleTextTableCell : TableCell
    {
        public string text { get; set; }
    }

    public class TextSlider : Selectable
    {
        public float normalizedValue { get; set; }
        public int numberOfSteps { get; set; }
    }
    public class RangeValuesTextSlider : TextSlider
    {
        /// <summary>
        /// Nothing in this stub raises valueDidChangeEvent, not even setting normalizedValue, while
        /// in the game the slider raises it when the player changes the value.
        /// </summary>
        public event Action<RangeValuesTextSlider, float> valueDidChangeEvent;
        public float minValue { get; set; }
        public float maxValue { get; set; }
    }
    public class TimeSlider : RangeValuesTextSlider { }

    public class ToggleBinder
    {
        public ToggleBinder() { }
        public void AddBinding(Toggle toggle, Action<bool> action) => toggle.onValueChanged.AddListener(v => action(v));
    }
}
