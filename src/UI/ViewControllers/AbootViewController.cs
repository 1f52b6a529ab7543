/*
 * Shows the installed mod version and the API version on an info screen, and reveals a notice
 * naming the newer mod version whenever the injected version check reports the installed one is
 * not current.
 */
using BeatSaberMarkupLanguage;
using BeatSaberMarkupLanguage.Attributes;
using BeatSaberMarkupLanguage.ViewControllers;
using HMUI;
using UnityEngine.UI;
using Versus.Misc;
using Zenject;

namespace Versus.UI.ViewControllers
{
    [ViewDefinition("Versus.Views.Aboot.bsml")]
    public class AbootViewController : BSMLAutomaticViewController
    {
        /// <summary>
        /// Injected by Zenject; it supplies IsCurrent, apiVersion and modVersion for the texts
        /// below.
        /// </summary>
        [Inject]
        private readonly VersionCheck _versionCheck;

        [UIComponent("mod-version")]
        private readonly CurvedTextMeshPro _modVersion;

        [UIComponent("api-version")]
        private readonly CurvedTextMeshPro _apiVersion;

        [UIComponent("new-version-layout")]
        private readonly LayoutGroup _newVersionLayout;

        [UIComponent("new-version")]
        private readonly CurvedTextMeshPro _newVersion;

        protected override void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling)
        {
            // Must run first, because on first activation the BSML base class parses the view and
            // fills the UIComponent fields used below.
            base.DidActivate(firstActivation, addedToHierarchy, screenSystemEnabling);
            // The installed version is tinted green when current and red otherwise.
            _modVersion.SetText($"<color={(_versionCheck.IsCurrent ? "#00FF00" : "#FF0000")}> {Plugin.Version}</color>");
            _apiVersion.SetText($"<color=#00ff00>{_versionCheck.apiVersion}</color>");

            // This is set on every activation, so the notice hides again once the check reports
            // the mod as current.
            _newVersionLayout.gameObject.SetActive(!_versionCheck.IsCurrent);
            if (!_versionCheck.IsCurrent)
            {
                _newVersion.SetText($"There is a new version (<color=#ff0000>{_versionCheck.modVersion}</color>) available.");
            }
        }
    }
}
