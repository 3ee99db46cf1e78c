/*
 * Drives the launcher's main window. It runs the game update and turns update progress into status
 * text, a progress bar, speed and time left, then enables launching. It also polls the game server
 * on a timer, keeps a server clock and an opening countdown or day count, and shows up to three
 * news or notice items plus the configured links. Status, play and toast texts are held as
 * delegates that are read when a binding asks for them, so a language change only has to re-raise
 * property names. The host calls Start to begin timers, polling and the first update, and Stop to
 * end them; the _updateRunning, _launching and _statusEpoch fields keep update, launch and status
 * polling from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Elnolix.Launcher.Services;

namespace Elnolix.Launcher.ViewModels
{
    /// <summary>
    /// Bindable state for the main window; setters go through Set, and its bool result is used here
    /// to decide when dependent property names are raised too.
    /// </summary>
    public sealed class MainViewModel : ObservableObject
    {
        private readonly LauncherConfig _cfg;
        private readonly LauncherPrefs _prefs;
        private readonly UpdateService _updater;
        private readonly DispatcherTimer _statusTimer;
        private readonly DispatcherTimer _toastTimer;
        private readonly DispatcherTimer _clockTimer;
        private CancellationTokenSource _updateCts;
        /// <summary>
        /// Timestamped byte counts from recent download reports; SampleSpeed keeps about three
        /// seconds of them, and RunUpdateAsync empties the queue at the start of each update.
        /// </summary>
        private readonly Queue<KeyValuePair<DateTime, long>> _speedSamples = new Queue<KeyValuePair<DateTime, long>>();

        /// <summary>
        /// The server query and the game start are held in delegate fields, so every call in this
        /// class goes through one field.
        /// </summary>
        private readonly Func<string, int, System.Threading.Tasks.Task<ServerStatus>> _statusQuery
            = (host, port) => ServerStatusService.QueryAsync(host, port, 4000);

        private readonly Func<LauncherConfig, System.Threading.Tasks.Task<LaunchResult>> _startGame
            = GameProcess.StartAsync;

        /// <summary>
        /// True from BeginStatusDuringUpdate until FinishStatusDuringUpdate; while set it blocks
        /// play, new updates and status queries, and OnUpdateProgress drops reports.
        /// </summary>
        private bool _updateRunning;
        /// <summary>
        /// Set while a status query is in flight, so timer ticks cannot start a second one.
        /// </summary>
        private bool _statusBusy;
        /// <summary>
        /// Set by Stop through StopStatusChecks and cleared by Start; no status result is applied
        /// while it is set.
        /// </summary>
        private bool _statusStopped;
        /// <summary>
        /// Records that a refresh was asked for when one could not run; the finishing query or the
        /// end of an update then runs it as a manual refresh.
        /// </summary>
        private bool _statusRefreshPending;
        /// <summary>
        /// Generation counter bumped by Start, Stop and each update start. A query applies its
        /// result only if the counter still matches the value it captured, so answers that started
        /// before those events are dropped.
        /// </summary>
        private int _statusEpoch;
        private bool _launching;
        /// <summary>
        /// Action of the secondary button, such as Retry or RunAsAdmin; null when no button is
        /// shown.
        /// </summary>
        private Action _secondaryAction;

        private StatusKind _statusKind;
        /// <summary>
        /// Texts are stored as delegates and evaluated when the property is read, so re-raising the
        /// name after a language change shows the text in the new language.
        /// </summary>
        private Func<string> _statusTitle;
        private Func<string> _statusDetail;
        private Func<string> _statusRight;
        private double _progress;
        private bool _isIndeterminate;
        private bool _showShimmer;
        private bool _canPlay;
        private Func<string> _playText = Text("PlayUpper");
        private Func<string> _secondaryText;

        private ServerState _serverState;
        private int? _ping;
        /// <summary>
        /// Holds the resource key rather than the text, so ServerMessage is translated again on
        /// every read.
        /// </summary>
        private string _serverMessageKey;
        private string _uptimeValue = "—";
        private string _uptimeLabel = L["UptimeMany"];
        private string _launchDateText = "—";
        private string _serverTimeText = "—";

        private bool _isSettingsOpen;
        private Func<string> _toastText;
        private bool _isToastVisible;

        /// <summary>
        /// _news holds feed or built-in entries and _notices holds server notices; RenderNews shows
        /// notices first and cuts the combined list at three.
        /// </summary>
        private List<NewsEntry> _news = new List<NewsEntry>();
        private List<NewsEntry> _notices = new List<NewsEntry>();
        /// <summary>
        /// Token source of the news fetch in progress; each LoadNews cancels it and replaces it.
        /// </summary>
        private CancellationTokenSource _newsRequest;

        /// <summary>
        /// Read anew on every use, so the lambdas below always use the language that is current
        /// when they run.
        /// </summary>
        private static LauncherLanguage L => LauncherLanguage.Current;

        /// <summary>
        /// Builds commands and timers but starts nothing; timers, polling and the update begin only
        /// in Start, and until then the status shows an indeterminate Preparing state.
        /// </summary>
        public MainViewModel(LauncherConfig cfg, LauncherPrefs prefs)
        {
            _cfg = cfg;
            _prefs = prefs;
            _updater = new UpdateService(cfg);
            Tags = cfg.Tags;

            // The verify command closes settings and runs a full integrity check. It is disabled
            // while an update runs, and the display-compatibility command is also disabled during
            // a launch.
            Settings = new SettingsViewModel(cfg, prefs)
            {
                CanVerifyFiles = _updater.IsConfigured,
                VerifyFilesCommand = new RelayCommand(
                    () => { IsSettingsOpen = false; StartUpdate(fullCheck: true); },
                    () => !_updateRunning && _updater.IsConfigured),
                OpenFolderCommand = new RelayCommand(OpenGameFolder),
                DefenderCommand = new RelayCommand(async () => await AddDefenderExclusionAsync()),
                DisplayCompatibilityCommand = new RelayCommand(OpenDisplayCompatibility, 
                    () => !_updateRunning && !_launching),
                CloseCommand = new RelayCommand(() => IsSettingsOpen = false)
            };

            // CanExecute follows CanPlay, whose setter asks WPF to re-query commands whenever the
            // value changes.
            PlayCommand = new RelayCommand(async () => await PlayAsync(), () => CanPlay);
            OpenSettingsCommand = new RelayCommand(() => IsSettingsOpen = true);
            OpenLinkCommand = new RelayCommand(p => OpenUrl(p as string));
            SecondaryCommand = new RelayCommand(() => _secondaryAction?.Invoke());
            RefreshStatusCommand = new RelayCommand(async () => await RefreshStatusAsync(manual: true));

            BuildLinks();
            UpdateUptime();

            _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(cfg.StatusRefreshSeconds) };
            // The timer does not await the handler, so overlapping ticks are handled inside
            // RefreshStatusAsync through _statusBusy.
            _statusTimer.Tick += async (s, e) => await RefreshStatusAsync(manual: false);

            // Server time shows only hours and minutes, so a five-second tick keeps it at most
            // five seconds behind.
            _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _clockTimer.Tick += (s, e) => UpdateClock();
            UpdateClock();

            // One-shot timer: the tick stops itself and hides the toast, and ShowToast starts it
            // again.
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.2) };
            _toastTimer.Tick += (s, e) => { _toastTimer.Stop(); IsToastVisible = false; };

            News = new ObservableCollection<NewsItemViewModel>();
            Servers = new ObservableCollection<ServerRowViewModel>();
            SetStatus(StatusKind.Busy, Text("Preparing"), null, 0, true);
        }

        public event Action RequestClose;
        public event Action RequestTray;
        public event Action RequestRestore;
        public event Action RequestRestartForUpdate;
        public event Action RequestElevatedRestart;

        public ObservableCollection<LinkItem> NavLinks { get; } = new ObservableCollection<LinkItem>();
        public ObservableCollection<LinkItem> SocialLinks { get; } = new ObservableCollection<LinkItem>();

        public string[] Tags { get; }
        public SettingsViewModel Settings { get; }
        public ObservableCollection<NewsItemViewModel> News { get; }
        public ObservableCollection<ServerRowViewModel> Servers { get; }

        public string RegisterUrl => _cfg.RegisterUrl;
        public bool ShowRegister => !LauncherConfig.IsHidden(_cfg.RegisterUrl);
        public string NewsUrl => _cfg.NewsUrl;

        public ICommand PlayCommand { get; }
        public ICommand OpenSettingsCommand { get; }
        public ICommand OpenLinkCommand { get; }
        public ICommand SecondaryCommand { get; }
        public ICommand RefreshStatusCommand { get; }

        public StatusKind StatusKind { get => _statusKind; private set => Set(ref _statusKind, value); }
        public string StatusTitle => _statusTitle?.Invoke();
        public string StatusDetail => _statusDetail?.Invoke();
        public string StatusRight => _statusRight?.Invoke();
        public double Progress { get => _progress; private set => Set(ref _progress, value); }
        public bool IsIndeterminate { get => _isIndeterminate; private set => Set(ref _isIndeterminate, value); }
        public bool ShowShimmer { get => _showShimmer; private set => Set(ref _showShimmer, value); }
        public string PlayText => _playText();

        /// <summary>
        /// Requery is triggered only when Set reports a real change, so the Play button's enabled
        /// state tracks this value.
        /// </summary>
        public bool CanPlay
        {
            get => _canPlay;
            private set { if (Set(ref _canPlay, value)) CommandManager.InvalidateRequerySuggested(); }
        }

        public string SecondaryText => _secondaryText?.Invoke();
        public bool HasSecondary => _secondaryText != null;

        public ServerState ServerState
        {
            get => _serverState;
            // ServerStateText and ServerStateBrush are derived from this field, so their names are
            // raised with it.
            private set { if (Set(ref _serverState, value)) { Raise("ServerStateText"); Raise("ServerStateBrush"); } }
        }

        public string ServerStateText
        {
            get
            {
                // Checking, and any value not listed, falls to the default text.
                switch (_serverState)
                {
                    case ServerState.Online: return L["Online"];
                    case ServerState.Maintenance: return L["Maintenance"];
                    case ServerState.Offline: return L["Offline"];
                    case ServerState.Unknown: return L["NoData"];
                    default: return L["Checking"];
                }
            }
        }

        public Brush ServerStateBrush
        {
            get
            {
                switch (_serverState)
                {
                    // Res returns a gray brush when the resource key is not found or there is no
                    // application.
                    case ServerState.Online: return Res("B.Online");
                    case ServerState.Maintenance: return Res("B.Gold");
                    case ServerState.Offline: return Res("B.RedBright");
                    default: return Res("B.InkFaint");
                }
            }
        }

        /// <summary>
        /// Shows a dash while no ping is known, which covers unreachable servers and the whole time
        /// an update runs.
        /// </summary>
        public string PingText => _ping.HasValue ? L.Format("Milliseconds", _ping.Value) : "—";

        public string ServerMessage => _serverMessageKey == null ? null : L[_serverMessageKey];

        public bool HasServerMessage => _serverMessageKey != null;

        private void SetServerMessage(string key)
        {
            // HasServerMessage is raised only when the key actually changed.
            if (Set(ref _serverMessageKey, key, "ServerMessage")) Raise("HasServerMessage");
        }

        public string UptimeValue { get => _uptimeValue; private set => Set(ref _uptimeValue, value); }
        public string UptimeLabel { get => _uptimeLabel; private set => Set(ref _uptimeLabel, value); }
        public string LaunchDateText { get => _launchDateText; private set => Set(ref _launchDateText, value); }
        public string ServerTimeText { get => _serverTimeText; private set => Set(ref _serverTimeText, value); }
        public string ServerTimeLabel => L["ServerTime"];

        public string ServerTimeToolTip => L.Format("ServerTimeHint", TimeZoneName);
        /// <summary>
        /// When the configured zone name equals the fixed abbreviation, the localized MoscowTime
        /// text is shown; any other name is shown as configured.
        /// </summary>
        private string TimeZoneName => _cfg.ServerTimeZoneName == "МСК" ? L["MoscowTime"] : _cfg.ServerTimeZoneName;

        /// <summary>
        /// Set only by UpdateUptime, and only when a launch date is configured; the auto-property
        /// raises nothing, so UpdateUptime raises the change itself.
        /// </summary>
        public string UptimeToolTip
        {
            get;
            private set;
        }

        public bool IsSettingsOpen { get => _isSettingsOpen; set => Set(ref _isSettingsOpen, value); }
        public string ToastText => _toastText?.Invoke();
        public bool IsToastVisible { get => _isToastVisible; private set => Set(ref _isToastVisible, value); }

        /// <summary>
        /// The text is a delegate, so it is translated again if the language changes while the
        /// toast is visible. Stopping and then starting the timer restarts the full 3.2-second
        /// window, so a new toast replaces the old one and stays for the whole time.
        /// </summary>
        public void ShowToast(string key, params object[] args)
        {
            Set(ref _toastText, Text(key, args), "ToastText");
            IsToastVisible = true;
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        /// <summary>
        /// Normalizes the code and returns if it matches the current language; otherwise it saves
        /// the choice, switches L, and refreshes everything that holds text.
        /// </summary>
        public void ChangeLanguage(string code)
        {
            code = LauncherLanguage.Normalize(code);
            if (code == L.Code) return;

            _prefs.Language = code;
            _prefs.Save();
            L.Set(code);

            Settings.RefreshLanguage();
            // BuildLinks only appends, so both lists are cleared first to avoid duplicates.
            NavLinks.Clear();
            SocialLinks.Clear();
            BuildLinks();
            UpdateUptime();
            foreach (var server in Servers)
                server.RefreshLanguage();

            // These properties read delegates or L when they are read, so raising their names is
            // enough for them to show the new language.
            foreach (var property in new[]
            {
                "StatusTitle", "StatusDetail", "StatusRight", "PlayText", "SecondaryText",
                "ToastText", "ServerStateText", "PingText", "ServerMessage",
                "ServerTimeLabel", "ServerTimeToolTip"
            })
                Raise(property);

            // The news URL and cache depend on the language code, so news is loaded again.
            LoadNews();
        }

        /// <summary>
        /// Clearing _statusStopped and bumping the epoch lets polling resume, while any query left
        /// over from before Stop is discarded. An update runs when the updater is configured and
        /// either auto-check is on or the executable is missing; otherwise the ready state is set
        /// directly, and that still checks the executable.
        /// </summary>
        public void Start()
        {
            _statusStopped = false;
            _statusEpoch++;
            LoadNews();
            // Not awaited, so Start returns at once while the first query runs.
            _ = RefreshStatusAsync(manual: false);
            _statusTimer.Start();
            _clockTimer.Start();
            if (_updater.IsConfigured && (_cfg.UpdateAutoCheck || !File.Exists(_cfg.GameExePath)))
                StartUpdate(fullCheck: false);
            else
                SetReady(Text("GameReady"), Text("PressPlay"));
        }

        /// <summary>
        /// Every path to the ready state passes through here, so play is enabled only when the
        /// executable exists; otherwise an error naming the executable is shown and play stays off.
        /// </summary>
        private bool EnsureGameExists()
        {
            if (File.Exists(_cfg.GameExePath)) return true;
            ClearSecondary();
            SetStatus(StatusKind.Error, Text("GameMissing", _cfg.GameExecutable), Text("GameLocation", _cfg.GameExecutable), 0, false);
            SetPlayText(Text("PlayUpper"));
            CanPlay = false;
            return false;
        }

        /// <summary>
        /// Marks status checks stopped first, so a query that finishes later applies nothing and
        /// chains no follow-up. It then stops the timers and cancels any running update and news
        /// fetch.
        /// </summary>
        public void Stop()
        {
            StopStatusChecks();
            _statusTimer.Stop();
            _clockTimer.Stop();
            _updateCts?.Cancel();
            _newsRequest?.Cancel();
        }

        private void StartUpdate(bool fullCheck)
        {
            // Ignores the request while an update or launch is running; the task is not awaited,
            // so RunUpdateAsync handles its own errors.
            if (_updateRunning || _launching) return;
            _ = RunUpdateAsync(fullCheck);
        }

        private async System.Threading.Tasks.Task RunUpdateAsync(bool fullCheck)
        {
            // Sets _updateRunning, which OnUpdateProgress requires, and keeps the server status at
            // Checking until the update ends.
            BeginStatusDuringUpdate();
            CanPlay = false;
            SetPlayText(Text("UpdatingUpper"));
            ClearSecondary();
            // Samples from an earlier run would distort the first speed reading.
            _speedSamples.Clear();
            SetStatus(StatusKind.Busy,
                fullCheck ? Text("VerifyingIntegrity") : Text("CheckingUpdates"),
                Text("ConnectingUpdates"), 0, true);

            _updateCts = new CancellationTokenSource();
            // Progress<T> posts reports through the synchronization context captured here, so
            // OnUpdateProgress runs on the UI thread.
            var progress = new Progress<UpdateProgress>(OnUpdateProgress);
            UpdateResult result;
            try
            {
                result = await _updater.RunAsync(fullCheck, progress, _updateCts.Token);
            }
            catch (OperationCanceledException)
            {
                _updateRunning = false;
                return;
            }
            catch (Exception ex)
            {
                Log.Error("Update crashed", ex);
                result = new UpdateResult { Error = ex.Message };
            }
            finally
            {
                // Runs on every outcome. It clears _updateRunning so that late progress reports
                // are ignored, and starts a status refresh unless checks were stopped.
                FinishStatusDuringUpdate();
            }

            ShowShimmer = false;
            SetPlayText(Text("PlayUpper"));

            // The checks run in order: no manifest, staged launcher update, access denied, locked
            // files, failed files, general failure, and then success.
            if (!result.ManifestLoaded)
            {
                // For Warning, SetStatus sets the bar to 0 whatever progress is passed.
                SetStatus(StatusKind.Warning, Text("UpdateServerUnavailable"), Text("RetryConnection"), 1, false);
                SetSecondary("Retry", () => StartUpdate(false));
                CanPlay = false;
                return;
            }

            // A staged launcher update triggers the restart only when every file succeeded;
            // otherwise it falls through to the failure cases.
            if (result.SelfUpdateStaged && result.FailedFiles.Count == 0)
            {
                SetStatus(StatusKind.Busy, Text("LauncherUpdating"), Text("RestartSoon"), 1, true);
                // Short pause so the launcher-updating message is seen before the host restarts.
                await Task.Delay(700);
                RequestRestartForUpdate?.Invoke();
                return;
            }

            // Access denied offers an elevated restart instead of Retry.
            if (result.AccessDenied)
            {
                SetStatus(StatusKind.Warning, Text("AdminRequired"), Text("WriteProtected"), Progress, false);
                SetSecondary("RunAsAdmin", () => RequestElevatedRestart?.Invoke());
                CanPlay = false;
                return;
            }

            if (result.LockedFiles.Count > 0)
            {
                // The detail is a delegate, so L.Plural picks the form for the count and the
                // number is formatted again in whatever language is current.
                SetStatus(StatusKind.Warning, Text("CloseGameForUpdate"), () => string.Format(L.Culture,
                    L.Plural(result.LockedFiles.Count, "LockedOne", "LockedFew", "LockedMany"), Format.Number(result.LockedFiles.Count)), 1, false);
                SetSecondary("Retry", () => StartUpdate(false));
                CanPlay = false;
                return;
            }

            if (result.FailedFiles.Count > 0)
            {
                SetStatus(StatusKind.Error, Text("UpdateIncomplete"), () => string.Format(L.Culture,
                    L.Plural(result.FailedFiles.Count, "FailedOne", "FailedFew", "FailedMany"), Format.Number(result.FailedFiles.Count)), 1, false);
                SetSecondary("Retry", () => StartUpdate(false));
                CanPlay = false;
                return;
            }

            if (!result.Success)
            {
                SetStatus(StatusKind.Error, Text("VerificationIncomplete"), Text("RetryUpdate"), Progress, false);
                SetSecondary("Retry", () => StartUpdate(false));
                CanPlay = false;
                return;
            }

            // The number of files and bytes is reported only when files changed; otherwise a full
            // check says verification passed and a quick check says files are current.
            if (result.FilesUpdated > 0)
                SetReady(Text("UpdateInstalled"), () => string.Format(L.Culture,
                    L.Plural(result.FilesUpdated, "UpdatedOne", "UpdatedFew", "UpdatedMany"), Format.Number(result.FilesUpdated), Format.Bytes(result.BytesDownloaded)));
            else
                SetReady(Text("GameReady"), fullCheck ? Text("VerificationPassed") : Text("FilesCurrent"));
        }

        /// <summary>
        /// Maps each phase to status texts. A fraction is computed only when the total is positive,
        /// so a zero total shows 0 instead of dividing by zero.
        /// </summary>
        private void OnUpdateProgress(UpdateProgress p)
        {
            // Drops reports that arrive after the update finished or outside any update.
            if (!_updateRunning) return;

            switch (p.Phase)
            {
                case UpdatePhase.Manifest:
                    SetStatus(StatusKind.Busy, Text("CheckingUpdates"), Text("ConnectingUpdates"), 0, true);
                    break;
                case UpdatePhase.Scanning:
                {
                    // For example, 120 of 480 files gives 0.25, shown as 25%.
                    double fraction = p.FilesTotal > 0 ? (double)p.FilesDone / p.FilesTotal : 0;
                    SetStatus(StatusKind.Busy, Text("ScanningFiles"),
                        () => L.Format("ScanProgress", Format.Number(p.FilesDone), Format.Number(p.FilesTotal), ShortName(p.CurrentFile)),
                        fraction, false);
                    // Must come after SetStatus, which clears the right-hand text for Busy states.
                    SetStatusRight(() => ((int)(fraction * 100)) + "%");
                    break;
                }
                case UpdatePhase.Downloading:
                {
                    // For example, 146,000,000 of 312,000,000 bytes gives about 0.468, which shows
                    // as 46% because the int cast truncates.
                    double fraction = p.BytesTotal > 0 ? (double)p.BytesDone / p.BytesTotal : 0;
                    double speed = SampleSpeed(p.BytesDone);
                    // Time left is remaining bytes divided by speed and is left out until speed is
                    // above 1 byte per second; for example, 166,000,000 bytes left at 10,000,000
                    // B/s gives 16.6 seconds.
                    TimeSpan? eta = speed > 1 ? TimeSpan.FromSeconds((p.BytesTotal - p.BytesDone) / speed) : (TimeSpan?)null;
                    SetStatus(StatusKind.Busy,
                        () => L.Format("Downloading", Format.Number(p.FilesDone), Format.Number(p.FilesTotal)),
                        () => L.Format("DownloadProgress", ShortName(p.CurrentFile), Format.Bytes(p.BytesDone), Format.Bytes(p.BytesTotal)),
                        fraction, false);
                    // When Format.Eta returns empty text its separator is dropped, so the right
                    // side shows only percent and speed.
                    string etaText = Format.Eta(eta);
                    SetStatusRight(() => string.Format("{0}%  ·  {1}", (int)(fraction * 100), Format.Speed(speed)) +
                        (etaText.Length > 0 ? "  ·  " + etaText : string.Empty));
                    // Must come after SetStatus, which turns the shimmer off for every state other
                    // than Ok.
                    ShowShimmer = true;
                    // The Play button shows the same truncated percent while downloading.
                    SetPlayText(() => ((int)(fraction * 100)).ToString() + "%");
                    break;
                }
                case UpdatePhase.Finishing:
                    SetStatus(StatusKind.Busy, Text("Installing"), Text("VerifyingDownload"), 1, false);
                    break;
            }
        }

        /// <summary>
        /// Adds the new sample, then drops samples older than three seconds while more than two
        /// remain; the oldest sample kept is the reference. Speed is bytes since that sample
        /// divided by its age, and is 0 under 0.3 seconds. For example, 10,000,000 bytes two
        /// seconds ago and 30,000,000 now gives 10,000,000 B/s.
        /// </summary>
        private double SampleSpeed(long bytes)
        {
            var now = DateTime.UtcNow;
            _speedSamples.Enqueue(new KeyValuePair<DateTime, long>(now, bytes));
            while (_speedSamples.Count > 2 && (now - _speedSamples.Peek().Key).TotalSeconds > 3)
                _speedSamples.Dequeue();

            var first = _speedSamples.Peek();
            double seconds = (now - first.Key).TotalSeconds;
            return seconds > 0.3 ? (bytes - first.Value) / seconds : 0;
        }

        /// <summary>
        /// A path longer than 46 characters keeps its last 45 behind an ellipsis, 46 characters in
        /// all; a 60-character path loses its first 15. Null or empty gives an empty string.
        /// </summary>
        private static string ShortName(string path)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            return path.Length > 46 ? "…" + path.Substring(path.Length - 45) : path;
        }

        /// <summary>
        /// Guards against double clicks and running updates; _launching also blocks StartUpdate and
        /// the display-compatibility command until the launch resolves.
        /// </summary>
        private async System.Threading.Tasks.Task PlayAsync()
        {
            if (!CanPlay || _launching || _updateRunning) return;

            _launching = true;
            CanPlay = false;
            SetPlayText(Text("LaunchingUpper"));
            // Saved so a cancelled launch can put the previous status back.
            var prevKind = StatusKind;
            var prevTitle = _statusTitle;
            var prevDetail = _statusDetail;
            SetStatus(StatusKind.Busy, Text("StartingGame"), Text("ConfirmGameLaunch"), Progress, true);

            // The window goes to the tray first; yielding at ContextIdle lets WPF process that
            // before the start call runs.
            RequestTray?.Invoke();
            await Dispatcher.Yield(DispatcherPriority.ContextIdle);

            LaunchResult result;
            try
            {
                // Exceptions become a Failed result, so the cleanup below always runs.
                result = await _startGame(_cfg);
            }
            catch (Exception ex)
            {
                Log.Error("Game start failed", ex);
                result = new LaunchResult { Outcome = LaunchOutcome.Failed, Error = ex.Message };
            }

            // Any outcome other than Started brings the window back so its message is seen.
            if (result.Outcome != LaunchOutcome.Started)
                RequestRestore?.Invoke();

            // The flags are reset before the outcome switch, and the ExeMissing case then turns
            // play off again.
            _launching = false;
            SetPlayText(Text("PlayUpper"));
            CanPlay = true;

            switch (result.Outcome)
            {
                case LaunchOutcome.Started:
                    SetReady(Text("GameStarted"), Text("HappyHunting"));
                    // Close and Keep are handled here; any other setting leaves the window in the
                    // tray.
                    switch (_prefs.AfterLaunch)
                    {
                        case AfterLaunchAction.Close: RequestClose?.Invoke(); break;
                        case AfterLaunchAction.Keep: RequestRestore?.Invoke(); break;
                    }
                    break;
                case LaunchOutcome.ExeMissing:
                    CanPlay = false;
                    SetStatus(StatusKind.Error, Text("GameMissing", _cfg.GameExecutable), Text("GameMissingHint"), 0, false);
                    break;
                case LaunchOutcome.Cancelled:
                    // Puts back the saved kind and texts with a full bar.
                    SetStatus(prevKind, prevTitle, prevDetail, 1, false);
                    ShowToast("LaunchCancelled");
                    break;
                case LaunchOutcome.ExitedImmediately:
                    SetStatus(StatusKind.Warning, Text("GameExited"), Text("ExitCode", result.ExitCode), 1, false);
                    break;
                default:
                    // The error text is read from the result when shown, and is blank when there
                    // is none.
                    SetStatus(StatusKind.Error, Text("LaunchFailed"), () => result.Error ?? string.Empty, 1, false);
                    break;
            }
        }

        /// <summary>
        /// Bumping the epoch discards any query already in flight, and the pending flag makes sure
        /// a fresh check runs when the update ends; the ping is cleared and a message explains the
        /// wait.
        /// </summary>
        private void BeginStatusDuringUpdate()
        {
            _updateRunning = true;
            _statusEpoch++;
            _statusRefreshPending = true;
            ServerState = ServerState.Checking;
            Set(ref _ping, null, "PingText");
            SetServerMessage("ServerCheckAfterUpdate");
        }

        /// <summary>
        /// Always clears _updateRunning; the refresh is manual, so it shows Checking while it runs.
        /// </summary>
        private void FinishStatusDuringUpdate()
        {
            _updateRunning = false;
            if (!_statusStopped)
                _ = RefreshStatusAsync(manual: true);
        }

        /// <summary>
        /// Clearing the pending flag stops the finally block of a running query from chaining
        /// another refresh.
        /// </summary>
        private void StopStatusChecks()
        {
            _statusStopped = true;
            _statusEpoch++;
            _statusRefreshPending = false;
        }

        /// <summary>
        /// Every status query passes through here. Requests made during an update are queued; while
        /// a query is in flight only manual requests are queued and timer ticks are dropped. A
        /// blank host shows Unknown without querying. A result is applied only if no stop, update
        /// or epoch change happened meanwhile, and one queued request runs after this one ends.
        /// </summary>
        private async Task RefreshStatusAsync(bool manual)
        {
            if (_statusStopped) return;
            // Uptime is refreshed on every call, even when no query runs, so the countdown moves
            // at the status interval.
            UpdateUptime();
            if (_updateRunning)
            {
                _statusRefreshPending = true;
                return;
            }
            if (_statusBusy)
            {
                _statusRefreshPending |= manual;
                return;
            }
            if (string.IsNullOrWhiteSpace(_cfg.ServerHost))
            {
                ServerState = ServerState.Unknown;
                SetServerMessage("ServerAddressMissing");
                return;
            }
            _statusBusy = true;
            _statusRefreshPending = false;
            int epoch = _statusEpoch;
            // Timer refreshes keep the current state on screen; only manual ones, or a refresh
            // after Unknown, show Checking.
            if (manual || ServerState == ServerState.Unknown)
            {
                ServerState = ServerState.Checking;
                SetServerMessage("ServerConnecting");
            }
            try
            {
                // A null response becomes an unreachable status with an error text.
                var status = await _statusQuery(_cfg.ServerHost, _cfg.ServerPort) ?? new ServerStatus { Error = "empty status response" };
                if (!_statusStopped && !_updateRunning && epoch == _statusEpoch) ApplyStatus(status);
            }
            catch (Exception ex)
            {
                if (!_statusStopped && !_updateRunning && epoch == _statusEpoch)
                    ApplyStatus(new ServerStatus { Error = ex.Message });
            }
            finally
            {
                _statusBusy = false;
                if (!_statusStopped && !_updateRunning && _statusRefreshPending)
                    _ = RefreshStatusAsync(manual: true);
            }
        }

        private void ApplyStatus(ServerStatus s)
        {
            // The server rows are rebuilt from scratch on every result.
            Servers.Clear();
            Set(ref _ping, s.Reachable ? (int?)s.PingMs : null, "PingText");

            // An unreachable result shows Unknown; the next timer refresh then shows Checking
            // while it queries.
            if (!s.Reachable)
            {
                ServerState = ServerState.Unknown;
                SetServerMessage("ServerCheckFailed");
                Log.Info($"Server status {_cfg.ServerHost}:{HomeTlsProfile.Port} check failed ({s.Error})");
                return;
            }

            // A reachable server that lists no game servers counts as maintenance.
            if (s.Servers.Count == 0)
            {
                ServerState = ServerState.Maintenance;
                SetServerMessage("ServerMaintenance");
            }
            else
            {
                ServerState = ServerState.Online;
                SetServerMessage(null);
                // At most three rows, ordered by Code.
                foreach (var entry in s.Servers.OrderBy(x => x.Code).Take(3))
                {
                    // The bar fills to load divided by 100 with a floor of 0.02, so an empty
                    // server still shows a sliver. A load of 80 or more is red, 50 to 79 is gold,
                    // and below 50 uses the online brush; for example, 64 gives a gold bar at
                    // 0.64.
                    Servers.Add(new ServerRowViewModel
                    {
                        Name = entry.Name,
                        Load = Math.Max(0.02, entry.Load / 100.0),
                        LoadText = string.Format("{0}%", entry.Load),
                        LoadBrush = entry.Load >= 80 ? Res("B.RedBright") : entry.Load >= 50 ? Res("B.Gold") : Res("B.Online"),
                        LoadHintKey = entry.Load >= 80 ? "LoadHigh" : entry.Load >= 50 ? "LoadMedium" : "LoadLow"
                    });
                }
            }

            // Notices are replaced only when enabled; otherwise the earlier list is kept.
            if (_cfg.ShowServerNotices)
            {
                _notices = NewsService.FromNotices(s.Notices).ToList();
                RenderNews();
            }
        }

        /// <summary>
        /// Converts the current UTC instant to the configured server offset and shows 24-hour hours
        /// and minutes.
        /// </summary>
        private void UpdateClock()
        {
            var local = DateTimeOffset.UtcNow.ToOffset(_cfg.ServerTimeZone);
            ServerTimeText = local.ToString("HH:mm");
        }

        /// <summary>
        /// With no launch date every field shows a dash. After opening it shows whole days,
        /// floored: 10.7 days shows 10 with the matching plural label. Before opening it counts
        /// down: a day or more shows days and hours, such as 2 and 5, and less than a day shows
        /// hh:mm, so 3 h 7 min is 03:07.
        /// </summary>
        private void UpdateUptime()
        {
            if (!_cfg.LaunchDate.HasValue)
            {
                UptimeValue = "—";
                LaunchDateText = "—";
                UptimeLabel = L["UptimeMany"];
                return;
            }

            var start = _cfg.LaunchDate.Value;
            LaunchDateText = Format.Date(start.DateTime);
            UptimeToolTip = L.Format("ServerOpening", Format.Date(start.DateTime) + " " + start.ToString("HH:mm"), TimeZoneName);
            Raise("UptimeToolTip");
            // DateTimeOffset subtraction compares instants, so the local offset and the configured
            // offset can differ without error.
            var span = DateTimeOffset.Now - start;
            if (span.TotalSeconds >= 0)
            {
                long days = (long)Math.Floor(span.TotalDays);
                UptimeValue = Format.Number(days);
                UptimeLabel = L.Plural(days, "UptimeOne", "UptimeFew", "UptimeMany");
            }
            else
            {
                var left = -span;
                UptimeValue = left.TotalDays >= 1
                    ? L.Format("UptimeCountdown", (int)left.TotalDays, left.Hours)
                    : string.Format("{0:00}:{1:00}", left.Hours, left.Minutes);
                UptimeLabel = L["UntilOpening"];
            }
        }

        /// <summary>
        /// Cancels any earlier fetch, shows cached or built-in news at once, and then fetches fresh
        /// items in the background. When there is no feed URL for the language, the cache is
        /// skipped and the built-in entries are used.
        /// </summary>
        private void LoadNews()
        {
            _newsRequest?.Cancel();
            string language = L.Code;
            string url = LauncherLanguage.NewsUrl(_cfg.NewsRssUrl, _cfg.SiteUrl, language);
            var cached = url == null ? null : NewsService.LoadCached(language);
            _news = cached != null && cached.Count > 0 ? cached : NewsService.BuiltIn();
            RenderNews();

            if (url == null) return;
            _newsRequest = new CancellationTokenSource();
            _ = FetchNewsAsync(url, language, _newsRequest);
        }

        /// <summary>
        /// Fresh items replace the list only when the request is still current and the list is not
        /// empty, so a failed or empty fetch keeps what is shown. This method owns and disposes the
        /// token source, and clears _newsRequest only if it still points to this request, so a
        /// newer LoadNews is not undone.
        /// </summary>
        private async Task FetchNewsAsync(string url, string language, CancellationTokenSource request)
        {
            try
            {
                var fresh = await NewsService.FetchAsync(url, language, request.Token);
                if (!request.IsCancellationRequested && fresh.Count > 0)
                {
                    _news = fresh;
                    RenderNews();
                }
            }
            catch (OperationCanceledException) when (request.IsCancellationRequested) { }
            catch (Exception ex) { Log.Warn("News feed failed: " + ex.Message); }
            finally
            {
                if (ReferenceEquals(_newsRequest, request)) _newsRequest = null;
                request.Dispose();
            }
        }

        /// <summary>
        /// Notices come before news, three items at most. An item without a link opens the
        /// configured news page, and an item without a date value uses its raw date text or an
        /// empty string.
        /// </summary>
        private void RenderNews()
        {
            News.Clear();
            foreach (var entry in _notices.Concat(_news).Take(3))
            {
                var link = entry.Link ?? _cfg.NewsUrl;
                News.Add(new NewsItemViewModel
                {
                    DateText = entry.Date.HasValue ? Format.Date(entry.Date.Value) : entry.DateText ?? string.Empty,
                    Title = entry.Title,
                    Summary = entry.Summary,
                    Link = link,
                    Command = new RelayCommand(() => OpenUrl(link))
                });
            }
        }

        /// <summary>
        /// Appends only links that are not hidden; callers clear both lists first when rebuilding.
        /// </summary>
        private void BuildLinks()
        {
            AddNav(L["Home"], _cfg.SiteUrl);
            AddNav(L["About"], _cfg.AboutUrl);
            AddNav(L["Rates"], _cfg.RatesUrl);
            AddNav(L["Rankings"], _cfg.RankingsUrl);
            AddSocial("Discord", _cfg.DiscordUrl, "I.Discord", true);
            AddSocial("Telegram", _cfg.TelegramUrl, "I.Telegram", false);
            AddSocial(L["Vk"], _cfg.VkUrl, "I.Vk", true);
        }

        private void AddNav(string title, string url)
        {
            if (LauncherConfig.IsHidden(url)) return;
            NavLinks.Add(new LinkItem { Title = title, Url = url, Command = OpenLinkCommand });
        }

        /// <summary>
        /// The icon geometry is looked up in application resources and stays null if it is not
        /// found.
        /// </summary>
        private void AddSocial(string title, string url, string iconKey, bool filled)
        {
            if (LauncherConfig.IsHidden(url)) return;
            SocialLinks.Add(new LinkItem
            {
                Title = title,
                Url = url,
                Icon = Application.Current?.TryFindResource(iconKey) as Geometry,
                IsFilledIcon = filled,
                Command = OpenLinkCommand,
                ToolTip = title
            });
        }

        /// <summary>
        /// Values that fail the HTTP check show a coming-soon toast. Other URLs go through
        /// LauncherLanguage.SiteUrl with the site URL and language code and are opened by the
        /// shell; a failure is logged and shown as a toast.
        /// </summary>
        private void OpenUrl(string url)
        {
            if (!LauncherConfig.IsHttpUrl(url)) { ShowToast("ComingSoon"); return; }
            try
            {
                Process.Start(new ProcessStartInfo(LauncherLanguage.SiteUrl(url, _cfg.SiteUrl, L.Code)) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log.Warn("Cannot open " + url + ": " + ex.Message);
                ShowToast("BrowserFailed");
            }
        }

        /// <summary>
        /// A failure is logged and shown as a toast.
        /// </summary>
        private void OpenDisplayCompatibility()
        {
            try { DisplayCompatibility.Open(_cfg.GameRoot, _cfg.GameExePath); }
            catch (Exception ex)
            {
                Log.Warn("Cannot open NVIDIA settings: " + ex.Message);
                ShowToast("NvidiaFailed");
            }
        }

        /// <summary>
        /// The path is quoted so a folder name with spaces reaches explorer as one argument; a
        /// failure is only logged.
        /// </summary>
        private void OpenGameFolder()
        {
            try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _cfg.GameRoot + "\"") { UseShellExecute = true }); }
            catch (Exception ex) { Log.Warn("Cannot open game folder: " + ex.Message); }
        }

        /// <summary>
        /// A first toast asks for confirmation at the system prompt; the result toast replaces it
        /// when the helper returns.
        /// </summary>
        private async Task AddDefenderExclusionAsync()
        {
            ShowToast("ConfirmWindows");
            switch (await DefenderHelper.AddExclusionAsync(_cfg.GameRoot))
            {
                case DefenderResult.Added: ShowToast("DefenderAdded"); break;
                case DefenderResult.Cancelled: ShowToast("ActionCancelled"); break;
                default: ShowToast("DefenderFailed"); break;
            }
        }

        /// <summary>
        /// Warning and Error always show an empty bar. Indeterminate or non-Ok states clear the
        /// right-hand text and non-Ok states end the shimmer, so callers set those after calling
        /// this.
        /// </summary>
        private void SetStatus(StatusKind kind, Func<string> title, Func<string> detail, double progress, bool indeterminate)
        {
            if (kind == StatusKind.Warning || kind == StatusKind.Error) progress = 0;
            StatusKind = kind;
            Set(ref _statusTitle, title, "StatusTitle");
            Set(ref _statusDetail, detail, "StatusDetail");
            Progress = progress;
            IsIndeterminate = indeterminate;
            if (indeterminate || kind != StatusKind.Ok) SetStatusRight(null);
            if (kind != StatusKind.Ok) ShowShimmer = false;
        }

        /// <summary>
        /// If the executable is missing, this only leaves the error from EnsureGameExists;
        /// otherwise it shows a full bar with 100% and enables play.
        /// </summary>
        private void SetReady(Func<string> title, Func<string> detail)
        {
            if (!EnsureGameExists()) return;
            ClearSecondary();
            SetStatus(StatusKind.Ok, title, detail, 1, false);
            SetStatusRight(() => "100%");
            SetPlayText(Text("PlayUpper"));
            CanPlay = true;
        }

        /// <summary>
        /// HasSecondary is raised every time, even when the text delegate did not change.
        /// </summary>
        private void SetSecondary(string key, Action action)
        {
            _secondaryAction = action;
            Set(ref _secondaryText, Text(key), "SecondaryText");
            Raise("HasSecondary");
        }

        private void ClearSecondary()
        {
            _secondaryAction = null;
            if (Set(ref _secondaryText, null, "SecondaryText")) Raise("HasSecondary");
        }

        /// <summary>
        /// Without arguments the delegate looks up the key on each read; with arguments it formats
        /// the captured values each time, so Text("GameMissing", exe) keeps the same name in
        /// whatever language is current.
        /// </summary>
        private static Func<string> Text(string key, params object[] args) =>
            args.Length == 0 ? (Func<string>)(() => L[key]) : () => L.Format(key, args);
        private void SetPlayText(Func<string> text) => Set(ref _playText, text, "PlayText");
        private void SetStatusRight(Func<string> text) => Set(ref _statusRight, text, "StatusRight");
        private static Brush Res(string key) => Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;

        /// <summary>
        /// Public way to reach the ready state with an update-on-restart note; the executable check
        /// still applies.
        /// </summary>
        public void RecoverAfterFailedSelfUpdate()
            => SetReady(Text("GameReady"), Text("UpdateOnRestart"));

        /// <summary>
        /// Puts the view into a fixed state chosen by name: "download" sends a sample progress
        /// report, "error" shows the update-server warning, and any other name shows the ready
        /// state.
        /// </summary>
        public void ApplyPreviewState(string state)
        {
            switch (state)
            {
                case "download":
                    // _updateRunning is set so OnUpdateProgress does not drop the sample report.
                    _updateRunning = true;
                    CanPlay = false;
                    OnUpdateProgress(new UpdateProgress
                    {
                        Phase = UpdatePhase.Downloading,
                        FilesDone = 7,
                        FilesTotal = 18,
                        BytesDone = 146000000L,
                        BytesTotal = 312000000L,
                        CurrentFile = @"Data\Player\Wing_Custom03.bmd"
                    });
                    // Replaces the computed right-hand text with a fixed one.
                    SetStatusRight(() => "46%  ·  " + Format.Speed(13002342.4) + "  ·  00:13");
                    break;
                case "error":
                    SetStatus(StatusKind.Warning, Text("UpdateServerUnavailable"),
                        Text("CurrentClientPlayable"), 1, false);
                    SetSecondary("Retry", null);
                    CanPlay = true;
                    break;
                default:
                    SetReady(Text("GameReady"), Text("FilesCurrent"));
                    break;
            }
        }

        /// <summary>
        /// Loads news first if none is shown, then sends either a sample reachable status with two
        /// servers or an unreachable one through the normal ApplyStatus path.
        /// </summary>
        public void ApplyPreviewServer(bool online)
        {
            if (News.Count == 0) LoadNews();
            ApplyStatus(online
                ? new ServerStatus { Reachable = true, PingMs = 24,
                    Servers = { new GameServerEntry { Code = 0, Name = "Server (pvp)", Load = 37 },
                                new GameServerEntry { Code = 1, Name = "Server (Premium)", Load = 64 } } }
                : new ServerStatus { Reachable = false });
        }
    }
}
