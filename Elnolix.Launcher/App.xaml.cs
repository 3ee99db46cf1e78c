/*
 * Starts the launcher. A plain start keeps one launcher per session (a second start signals the
 * first, which comes to the front), opens the log, reads the settings, the saved preferences and
 * language, shows the main window and starts the main view model; Stop runs on exit. The same
 * executable also serves the owner commands (--manifest, --approve-data), the preview of the main
 * window (--preview, --preview-server) and the restarts: as NewLauncher.exe with --replace it takes
 * the place of the launcher that staged it, and a start with --updated, --self-update-failed or
 * --elevated waits for the previous process to give up the single-instance mutex instead of
 * signalling it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Elnolix.Launcher.Services;
using Elnolix.Launcher.ViewModels;
using Forms = System.Windows.Forms;

namespace Elnolix.Launcher
{
    public partial class App : Application
    {
        /// <summary>
        /// How long a restarted launcher waits for the previous one to let go of the mutex.
        /// </summary>
        private static readonly TimeSpan HandoverWait = TimeSpan.FromSeconds(30);

        private SingleInstance _instance;
        private LauncherConfig _cfg;
        private MainViewModel _vm;
        private MainWindow _window;
        private Forms.NotifyIcon _tray;
        /// <summary>
        /// Set when this session follows a failed launcher replacement. A launcher staged again in
        /// this session is then left for the next start instead of another handover, so a
        /// replacement that keeps failing cannot restart the launcher over and over.
        /// </summary>
        private bool _selfUpdateFailed;

        private static LauncherLanguage L => LauncherLanguage.Current;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            string[] args = e.Args;

            string replaceTarget = Option(args, "--replace");
            if (replaceTarget != null)
            {
                ReplaceLauncher(replaceTarget);
                Shutdown();
                return;
            }

            string manifestFolder = Option(args, "--manifest");
            string dataDestination = Option(args, "--approve-data");
            string previewState = Option(args, "--preview");
            string previewServer = Option(args, "--preview-server");
            bool ownerCommand = manifestFolder != null || dataDestination != null;
            bool preview = previewState != null || previewServer != null;
            bool updated = Option(args, "--updated") != null;
            _selfUpdateFailed = Option(args, "--self-update-failed") != null;
            bool handover = updated || _selfUpdateFailed || Option(args, "--elevated") != null;

            // Owner commands and previews leave a running launcher alone.
            if (!ownerCommand && !preview && !TakeInstance(handover))
            {
                Shutdown();
                return;
            }

            string root = Path.GetDirectoryName(AppPaths.LauncherExe);
            Log.Initialize(root);
            _cfg = LauncherConfig.Load(root, AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            var prefs = LauncherPrefs.Load(_cfg.AfterLaunch);
            L.Set(prefs.Language);

            if (manifestFolder != null)
            {
                Shutdown(WriteManifest(manifestFolder.Length > 0 ? manifestFolder : root) ? 0 : 1);
                return;
            }
            if (dataDestination != null)
            {
                Shutdown(ApproveData(dataDestination) ? 0 : 1);
                return;
            }

            _vm = new MainViewModel(_cfg, prefs);
            _vm.Settings.LanguageRequested += _vm.ChangeLanguage;
            _vm.RequestTray += ShowInTray;
            _vm.RequestRestore += Restore;
            _vm.RequestClose += () => Shutdown();
            _vm.RequestElevatedRestart += RestartElevated;
            _vm.RequestRestartForUpdate += RestartForUpdate;
            _window = new MainWindow(_vm);
            MainWindow = _window;
            _window.Show();

            // A preview shows a fixed state and starts no update, polling or clock.
            if (preview)
            {
                _vm.ApplyPreviewState(previewState);
                _vm.ApplyPreviewServer(!string.Equals(previewServer, "offline", StringComparison.OrdinalIgnoreCase));
                return;
            }

            // The signal arrives on a pool thread.
            _instance.ListenForActivation(() => Dispatcher.BeginInvoke(new Action(Restore)));
            _vm.Start();
            if (updated)
            {
                _vm.ShowToast("LauncherUpdated", typeof(App).Assembly.GetName().Version.ToString());
                DeleteLeftover();
            }
            if (_selfUpdateFailed)
                _vm.ShowToast("SelfUpdateFailed");
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _vm?.Stop();
            _tray?.Dispose();
            _instance?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// Returns the value after a switch, an empty string when the switch is the last argument,
        /// or null when it is absent. Switches ignore letter case.
        /// </summary>
        private static string Option(string[] args, string name)
        {
            int i = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
            if (i < 0) return null;
            return i + 1 < args.Length ? args[i + 1] : string.Empty;
        }

        /// <summary>
        /// True when this process owns the launcher mutex. A plain second start signals the running
        /// launcher instead; a start that follows a handover waits for the previous process to
        /// release the mutex.
        /// </summary>
        private bool TakeInstance(bool handover)
        {
            _instance = new SingleInstance();
            if (_instance.IsFirst || (handover && _instance.WaitForOwnership(HandoverWait))) return true;
            _instance.SignalFirstInstance();
            return false;
        }

        /// <summary>
        /// Shows the window again, whether it was hidden in the tray or minimized. Windows often
        /// refuses activation asked for by a background process, so a moment of Topmost brings the
        /// window forward anyway.
        /// </summary>
        private void Restore()
        {
            if (_tray != null) _tray.Visible = false;
            _window.Show();
            if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
            _window.Activate();
            _window.Topmost = true;
            _window.Topmost = false;
        }

        /// <summary>
        /// Hides the window behind a tray icon whose double click or Open item restores it. The
        /// icon is made once; its texts are set on every call so they follow the current language.
        /// </summary>
        private void ShowInTray()
        {
            if (_tray == null)
            {
                var menu = new Forms.ContextMenuStrip();
                menu.Items.Add(string.Empty, null, (s, a) => Restore());
                menu.Items.Add(string.Empty, null, (s, a) => Shutdown());
                _tray = new Forms.NotifyIcon
                {
                    Icon = System.Drawing.Icon.ExtractAssociatedIcon(AppPaths.LauncherExe) ?? System.Drawing.SystemIcons.Application,
                    Text = "ELNOLIX",
                    ContextMenuStrip = menu
                };
                _tray.DoubleClick += (s, a) => Restore();
            }
            _tray.ContextMenuStrip.Items[0].Text = L["OpenLauncher"];
            _tray.ContextMenuStrip.Items[1].Text = L["Exit"];
            _tray.Visible = true;
            _tray.ShowBalloonTip(3000, "ELNOLIX", L["TrayHint"], Forms.ToolTipIcon.Info);
            _window.Hide();
        }

        /// <summary>
        /// Starts this executable again as administrator with --elevated. Error 1223 is the user
        /// declining the Windows prompt.
        /// </summary>
        private void RestartElevated()
        {
            try
            {
                Process.Start(new ProcessStartInfo(AppPaths.LauncherExe, "--elevated") { UseShellExecute = true, Verb = "runas" });
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                _vm.ShowToast("ElevatedCancelled");
                return;
            }
            catch (Exception ex)
            {
                Log.Error("Elevated restart failed", ex);
                _vm.ShowToast("RestartFailed");
                return;
            }
            HandOver();
        }

        /// <summary>
        /// Starts the staged NewLauncher.exe with --replace and this launcher's path, then exits so
        /// the new copy can take its place. In a session that follows a failed replacement, and
        /// when NewLauncher.exe cannot be started, the launcher stays and reports that it updates
        /// on the next start.
        /// </summary>
        private void RestartForUpdate()
        {
            if (_selfUpdateFailed)
            {
                _vm.RecoverAfterFailedSelfUpdate();
                return;
            }
            string staged = Path.Combine(_cfg.GameRoot, UpdateService.NewLauncherName);
            try
            {
                Process.Start(new ProcessStartInfo(staged, "--replace \"" + AppPaths.LauncherExe + "\"") { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                Log.Error("Cannot start " + staged, ex);
                _vm.ShowToast("RestartFailed");
                _vm.RecoverAfterFailedSelfUpdate();
                return;
            }
            HandOver();
        }

        /// <summary>
        /// Releases the mutex at once, so the started process can take it while this one shuts
        /// down.
        /// </summary>
        private void HandOver()
        {
            _instance?.Release();
            Shutdown();
        }

        /// <summary>
        /// Runs in NewLauncher.exe. Waits until the old launcher has given up the mutex, copies this
        /// file over it (retrying while the exiting process still holds its file), then releases
        /// the mutex and starts the launcher with --updated, or --self-update-failed when the copy
        /// did not happen.
        /// </summary>
        private static void ReplaceLauncher(string target)
        {
            Log.Initialize(Path.GetDirectoryName(Path.GetFullPath(target)));
            bool copied = false;
            using (var instance = new SingleInstance())
            {
                if (!instance.WaitForOwnership(HandoverWait))
                    Log.Warn("Launcher replacement: the old launcher did not exit");
                else
                    for (int attempt = 1; attempt <= 40 && !copied; attempt++)
                    {
                        try
                        {
                            File.Copy(AppPaths.LauncherExe, target, true);
                            copied = true;
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            if (attempt == 40) Log.Warn("Launcher replacement failed: " + ex.Message);
                            Thread.Sleep(250);
                        }
                    }
            }
            try { Process.Start(target, copied ? "--updated" : "--self-update-failed"); }
            catch (Exception ex) { Log.Error("Cannot start " + target, ex); }
        }

        /// <summary>
        /// Removes NewLauncher.exe after a successful replacement; it may still be exiting, so the
        /// delete is retried for a few seconds off the UI thread.
        /// </summary>
        private void DeleteLeftover()
        {
            string leftover = Path.Combine(_cfg.GameRoot, UpdateService.NewLauncherName);
            Task.Run(async () =>
            {
                for (int attempt = 0; attempt < 20 && File.Exists(leftover); attempt++)
                {
                    try { File.Delete(leftover); }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { await Task.Delay(500); }
                }
            });
        }

        /// <summary>
        /// Owner command: writes update.info for the folder and reports the count, size and folder,
        /// or the failure.
        /// </summary>
        private static bool WriteManifest(string folder)
        {
            if (!Directory.Exists(folder))
            {
                Message(L.Format("FolderMissing", folder), MessageBoxImage.Warning);
                return false;
            }
            try
            {
                int count = UpdateManifest.Generate(folder, out long total);
                Message(L.Format("ManifestCreated", Format.Number(count), Format.Bytes(total), Path.GetFullPath(folder)), MessageBoxImage.Information);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("update.info not written", ex);
                Message(L.Format("ManifestError", ex.Message), MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Owner command: approves the game root's Data junction pointing at the named destination.
        /// </summary>
        private bool ApproveData(string destination)
        {
            try
            {
                TrustedLayouts.Provision(_cfg.GameRoot, destination);
                Message(L["Done"], MessageBoxImage.Information);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Data folder not approved", ex);
                Message(L.Format("ManifestError", ex.Message), MessageBoxImage.Error);
                return false;
            }
        }

        private static void Message(string text, MessageBoxImage image)
            => MessageBox.Show(text, "ELNOLIX", MessageBoxButton.OK, image);
    }
}
