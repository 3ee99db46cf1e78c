/*
 * Stores the after-launch action, background animation and language under a per-user registry key,
 * and reads them back with defaults for anything missing. Load and Save log a warning for any
 * exception and carry on. A broken registry therefore never stops the launcher: callers get
 * defaults, or the write is lost.
 */
using Microsoft.Win32;
using System;

namespace Elnolix.Launcher.Services
{
    public sealed class LauncherPrefs
    {
        private const string KeyPath = @"Software\ELNOLIX\Launcher";

        public AfterLaunchAction AfterLaunch { get; set; }
        public bool Animations { get; set; } = true;
        public string Language { get; set; } = LauncherLanguage.Russian;

        public static LauncherPrefs Load(AfterLaunchAction defaultAfterLaunch)
        {
            // The caller's default is applied first, so it survives a missing key or a read
            // failure.
            var prefs = new LauncherPrefs { AfterLaunch = defaultAfterLaunch };
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
                {
                    if (key == null) return prefs;
                    prefs.AfterLaunch = LauncherConfig.ParseAfterLaunch(key.GetValue("AfterLaunch") as string, defaultAfterLaunch);
                    // A missing or unrecognized Language value normalizes to Russian.
                    prefs.Language = LauncherLanguage.Normalize(key.GetValue("Language") as string);
                    object animations = key.GetValue("Animations");
                    // Any nonzero value means on. Save always writes 1 or 0 as a DWORD.
                    if (animations != null) prefs.Animations = Convert.ToInt32(animations) != 0;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Launcher prefs read failed: " + ex.Message);
            }
            return prefs;
        }

        public void Save()
        {
            try
            {
                // CreateSubKey opens the key if it exists and creates it otherwise.
                using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
                {
                    if (key == null) return;
                    // The value is stored as the lower-cased enum name, which ParseAfterLaunch
                    // reads back in Load.
                    key.SetValue("AfterLaunch", AfterLaunch.ToString().ToLowerInvariant(), RegistryValueKind.String);
                    key.SetValue("Animations", Animations ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue("Language", LauncherLanguage.Normalize(Language), RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Launcher prefs write failed: " + ex.Message);
            }
        }
    }
}
