/*
 * Declares a settings element contract: init, apply, cancel and an initialized flag.
 */
namespace Versus.UI.Elements
{
    public interface ICustomSetting
    {
        void Init();

        void ApplySettings();

        void CancelSettings();

        bool IsInitialized { get; set; }
    }
}
