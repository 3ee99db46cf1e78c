/*
 * Drives the settings overlay. The after-launch action and the background animation are saved to
 * LauncherPrefs as soon as they change; the game interface style is written to ELNOLIX.UI.ini
 * through VisualStyleStore, and a failed write puts the previous choice back and sets
 * VisualStyleFailed. A language choice is only passed on through LanguageRequested, which the host
 * wires to MainViewModel.ChangeLanguage. The maintenance commands are assigned by MainViewModel.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Threading;
using Elnolix.Launcher.Services;

namespace Elnolix.Launcher.ViewModels
{
    public sealed class SettingsViewModel : ObservableObject
    {
        private readonly LauncherConfig _cfg;
        private readonly LauncherPrefs _prefs;
        /// <summary>
        /// One entry per translated choice label; RefreshLanguage runs them all.
        /// </summary>
        private readonly List<Action> _relabel = new List<Action>();
        private ChoiceItem<AfterLaunchAction> _afterLaunch;
        private ChoiceItem<string> _language;
        private ChoiceItem<GameInterfaceStyle> _interfaceStyle;
        private bool _visualStyleFailed;

        private static LauncherLanguage L => LauncherLanguage.Current;

        /// <summary>
        /// The selections start from the saved preferences, the current language and the style
        /// file in the game root.
        /// </summary>
        public SettingsViewModel(LauncherConfig cfg, LauncherPrefs prefs)
        {
            _cfg = cfg;
            _prefs = prefs;
            AfterLaunchChoices = new[]
            {
                Choice(AfterLaunchAction.Close, "CloseLauncher"),
                Choice(AfterLaunchAction.Tray, "MinimizeToTray"),
                Choice(AfterLaunchAction.Keep, "KeepLauncherOpen")
            };
            // Language names are shown in their own language, so they are never relabelled.
            LanguageChoices = new[]
            {
                new ChoiceItem<string> { Value = LauncherLanguage.Russian, Label = "Русский" },
                new ChoiceItem<string> { Value = LauncherLanguage.English, Label = "English" }
            };
            InterfaceStyleChoices = new[]
            {
                new ChoiceItem<GameInterfaceStyle> { Value = GameInterfaceStyle.Elnolix, Label = "ELNOLIX" },
                Choice(GameInterfaceStyle.Classic, "ClassicStyle"),
                Choice(GameInterfaceStyle.ClassicGold, "ClassicGoldStyle")
            };
            _afterLaunch = Array.Find(AfterLaunchChoices, c => c.Value == prefs.AfterLaunch);
            _language = Array.Find(LanguageChoices, c => c.Value == L.Code);
            var style = VisualStyleStore.Load(cfg.GameRoot);
            _interfaceStyle = Array.Find(InterfaceStyleChoices, c => c.Value == style);
        }

        /// <summary>
        /// Raised with the chosen language code; the host passes it to MainViewModel.ChangeLanguage,
        /// which saves it and relabels every screen.
        /// </summary>
        public event Action<string> LanguageRequested;

        public bool CanVerifyFiles { get; set; }
        public ICommand VerifyFilesCommand { get; set; }
        public ICommand OpenFolderCommand { get; set; }
        public ICommand DefenderCommand { get; set; }
        public ICommand DisplayCompatibilityCommand { get; set; }
        public ICommand CloseCommand { get; set; }

        public ChoiceItem<AfterLaunchAction>[] AfterLaunchChoices { get; }
        public ChoiceItem<string>[] LanguageChoices { get; }
        public ChoiceItem<GameInterfaceStyle>[] InterfaceStyleChoices { get; }

        public ChoiceItem<AfterLaunchAction> AfterLaunch
        {
            get => _afterLaunch;
            set
            {
                if (value == null || !Set(ref _afterLaunch, value)) return;
                _prefs.AfterLaunch = value.Value;
                _prefs.Save();
            }
        }

        /// <summary>
        /// The main window starts or stops its background motion when this changes.
        /// </summary>
        public bool Animations
        {
            get => _prefs.Animations;
            set
            {
                if (_prefs.Animations == value) return;
                _prefs.Animations = value;
                _prefs.Save();
                Raise(nameof(Animations));
            }
        }

        public ChoiceItem<string> Language
        {
            get => _language;
            set { if (value != null && Set(ref _language, value)) LanguageRequested?.Invoke(value.Value); }
        }

        /// <summary>
        /// Saved at once. When the file cannot be written the old choice stays selected and
        /// VisualStyleFailed turns on until a later save succeeds.
        /// </summary>
        public ChoiceItem<GameInterfaceStyle> InterfaceStyle
        {
            get => _interfaceStyle;
            set
            {
                if (value == null || value == _interfaceStyle) return;
                if (VisualStyleStore.TrySave(_cfg.GameRoot, value.Value, out string error))
                {
                    Set(ref _interfaceStyle, value);
                    VisualStyleFailed = false;
                    return;
                }
                Log.Warn("Interface style not saved: " + error);
                VisualStyleFailed = true;
                // The combo box ignores a change raised while it is still writing the value, so
                // the old selection is announced once that write has finished.
                Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => Raise(nameof(InterfaceStyle))));
            }
        }

        public bool VisualStyleFailed { get => _visualStyleFailed; private set => Set(ref _visualStyleFailed, value); }

        /// <summary>
        /// Called by MainViewModel.ChangeLanguage after the language switched; the other texts of
        /// the settings screen are bound to LauncherLanguage.Current and follow by themselves.
        /// </summary>
        public void RefreshLanguage()
        {
            foreach (var relabel in _relabel) relabel();
        }

        private ChoiceItem<T> Choice<T>(T value, string key)
        {
            var item = new ChoiceItem<T> { Value = value, Label = L[key] };
            _relabel.Add(() => item.Label = L[key]);
            return item;
        }
    }
}
