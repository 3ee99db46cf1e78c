/*
 * Small value sets shared by the services and the views: the update phase reported to the main
 * window, the game interface style kept in ELNOLIX.UI.ini, and what the launcher does once the game
 * has started (saved by LauncherPrefs as the lower-cased name).
 */
namespace Elnolix.Launcher.Services
{
    public enum UpdatePhase { Manifest, Scanning, Downloading, Finishing }

    public enum GameInterfaceStyle { Elnolix, Classic, ClassicGold }

    public enum AfterLaunchAction { Close, Tray, Keep }
}
