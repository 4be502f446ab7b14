/*
 * Binds the launcher window to the client updater. On creation it starts a repeating login-server
 * check. Unless in demo mode, it also starts one quick check-and-download cycle and a background
 * launcher self-update check. RunAsync fetches the manifest, plans which files need work, applies
 * the plan and copies progress reports into bindable properties. Pause cancels the running cycle
 * through its CancellationTokenSource, and Resume starts a new cycle in the remembered hash mode.
 * Commands enable themselves from IsBusy and IsPaused, and every property change goes through Set,
 * so bindings hear only real changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;               // INotifyPropertyChanged, PropertyChangedEventArgs
using System.Runtime.CompilerServices;     // CallerMemberName
using System.Globalization;
using System.Windows.Input;                // ICommand
using BelleVel.Core;                         // ClientUpdater, LauncherConfig, UpdatePlan…
using System.Threading;                    // CancellationTokenSource
using System.Linq;                         // Take

namespace BelleVel.Launcher
{
    /// <summary>
    /// Обвързва прозореца с ClientUpdater: проверка, изтегляне, пауза и поправка на клиента.
    /// </summary>
    public sealed class MainViewModel : INotifyPropertyChanged
    {
        public const string SiteUrl = "https://www.game-site.example/";
        public const string ForumUrl = "https://forum.game-site.example/forum/";
        public const string RulesUrl = "https://www.game-site.example/rules";
        public const string RegisterUrl = "https://www.game-site.example/";
        public const string FacebookUrl = "https://www.facebook.com/profile.php?id=000000000000000";

        /// <summary>
        /// Frozen brushes are read-only in WPF, so one static instance can be shared by all
        /// bindings and threads.
        /// </summary>
        private static Brush Frozen(byte a, byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            brush.Freeze();
            return brush;
        }
        private static readonly Brush Green = Frozen(255, 76, 209, 100);
        private static readonly Brush Red = Frozen(255, 224, 60, 44);
        private static readonly Brush Grey = Frozen(255, 138, 128, 120);
        /// <summary>
        /// Invariant culture keeps "." as the decimal mark in every percent, GB and MB/s text,
        /// whatever the system language.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public LauncherConfig Config { get { return _cfg; } }
        /// <summary>Note about a downloaded launcher update. Setter raises change.</summary>
        public string LauncherNote { get { return _launcherNote; } set { Set(ref _launcherNote, value); } }

        // Контекст, който поглъща изключенията от отмяна, докато изпълнява
        // обратните извиквания на Post/Send; всички останали се хвърлят отново.
        private sealed class QuietCancelContext : SynchronizationContext
        {
            /// <summary>
            /// Cancellation exceptions are dropped, including an AggregateException made only of
            /// them; any other exception is rethrown on the thread that ran the callback.
            /// </summary>
            private static void Run(SendOrPostCallback d, object state)
            {
                try { d(state); }
                catch (Exception ex) { if (!App.IsCancellation(ex)) throw; }
            }
            public override void Post(SendOrPostCallback d, object state)
            {
                // Post runs the callback on a thread-pool thread, not on the window's dispatcher.
                ThreadPool.QueueUserWorkItem(_ => Run(d, state));
            }
            public override void Send(SendOrPostCallback d, object state) { Run(d, state); }
        }
        private readonly LauncherConfig _cfg = new LauncherConfig();
        /// <summary>
        /// The launcher's own folder is the install folder, and system\L2.exe and all downloaded
        /// client files are expected under it.
        /// </summary>
        private readonly string _installDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Server status is polled every 30 seconds for as long as the view model lives.
        /// </summary>
        private readonly DispatcherTimer _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        private string _launcherNote = "";
        private string _serverText = "Checking...";
        private Brush _serverBrush = Grey;
        private string _statusLine = "";
        /// <summary>
        /// "—" is the idle placeholder for text fields, and ResetProgress puts it back.
        /// </summary>
        private string _currentFile = "—";
        private string _speedText = "—";
        private string _remainingText = "—";
        private double _filePercent;
        private double _percent;
        private bool _isBusy;
        private bool _isPaused;
        /// <summary>
        /// Kept in a field so the Tick handler can stop it once the simulated download completes.
        /// </summary>
        private DispatcherTimer _demoTimer;

        /// <summary>Проверява за нов launcher и го изтегля за инсталиране при следващо пускане. Никога не хвърля.</summary>
        private async Task CheckLauncherUpdateAsync()
        {
            try
            {
                string exePath = Assembly.GetEntryAssembly().Location;
                Version current = Assembly.GetEntryAssembly().GetName().Version;
                // A non-null result is shown as the downloaded launcher version; App.OnStartup
                // applies the pending copy on the next start.
                var found = await SelfUpdater.CheckAndDownloadAsync(_cfg, null, exePath, current, CancellationToken.None);
                if (found != null) LauncherNote = "· Launcher " + found + " will install on next start";
            }
            // Лошо подписан манифест: казваме го, за да не бъде безшумна грешка.
            catch (SignatureException) { LauncherNote = "· Launcher update rejected (bad signature)"; }
            catch { }
        }

        public MainViewModel(bool demo)
        {
            Worlds = new List<WorldCard> {
                new WorldCard { Name = "Zaken x5", Rate = "Rate x5" },
                new WorldCard { Name = "Core x30", Rate = "Rate x30" },
                new WorldCard { Name = "Classic x1", Rate = "Rate x1" },
            };
            // Pause stays enabled while a cycle runs, so it can pause, and while paused, so the
            // same button can resume.
            PauseCommand = new RelayCommand(_ => TogglePause(), _ => IsBusy || IsPaused);
            // Repair runs the same cycle but asks the planner for a full hash check instead of the
            // quick check.
            RepairCommand = new RelayCommand(_ => RunAsync(fullHash: true), _ => !IsBusy && !IsPaused);
            FolderCommand = new RelayCommand(_ => OpenFolder());
            PlayCommand = new RelayCommand(_ => Play(), _ => !IsBusy && !IsPaused);
            OpenUrlCommand = new RelayCommand(url => OpenUrl(url as string));
            _statusTimer.Tick += async (s, e) => await RefreshStatusAsync();
            _statusTimer.Start();
            // An immediate first check, so the status does not sit on "Checking..." for the first
            // 30 seconds.
            _ = RefreshStatusAsync();
            // Demo mode skips the real update cycle and the launcher self-update check entirely.
            if (demo) { StartDemo(); return; }
            // Started without awaiting, so the constructor returns and the window appears while
            // the first quick check runs.
            _ = RunAsync(fullHash: false);
            _ = CheckLauncherUpdateAsync();
        }
        private async Task RefreshStatusAsync()
        {
            bool online = await LoginServerStatus.IsOnlineAsync(_cfg.LoginHost, _cfg.LoginPort, 3000);
            ServerText = online ? "Online" : "Offline";
            ServerBrush = online ? Green : Red;
        }
        public IList<WorldCard> Worlds { get; }
        public ICommand PauseCommand { get; }
        public ICommand RepairCommand { get; }
        public ICommand FolderCommand { get; }
        public ICommand PlayCommand { get; }
        public ICommand OpenUrlCommand { get; }
        public string ServerText { get { return _serverText; } set { Set(ref _serverText, value); } }
        public Brush ServerBrush { get { return _serverBrush; } set { Set(ref _serverBrush, value); } }
        public string StatusLine { get { return _statusLine; } set { Set(ref _statusLine, value); } }
        public string CurrentFile { get { return _currentFile; } set { Set(ref _currentFile, value); } }
        public string SpeedText { get { return _speedText; } set { Set(ref _speedText, value); } }
        public string RemainingText { get { return _remainingText; } set { Set(ref _remainingText, value); } }
        /// <summary>
        /// FilePercentText is computed from FilePercent, so it is notified by hand alongside it.
        /// </summary>
        public double FilePercent { get { return _filePercent; } set { Set(ref _filePercent, value); OnChanged("FilePercentText"); } }
        public string FilePercentText { get { return FilePercent.ToString("F0", Inv) + "%"; } }

        public double Percent
        {
            get { return _percent; }
            set { Set(ref _percent, value); OnChanged("PercentText"); }
        }
        public string PauseText { get { return IsPaused ? "Resume" : "Pause"; } }

        public string PercentText { get { return Percent.ToString("F0", Inv) + "%"; } }

        // IsBusy е true, докато тече цикъл на проверка/изтегляне.
        public bool IsBusy
        {
            get => _isBusy;
            set => Set(ref _isBusy, value);
        }

        // IsPaused: цикълът е прекъснат от потребителя. _cts държи текущия цикъл, за да го спрем.

        public bool IsPaused { get { return _isPaused; } set { Set(ref _isPaused, value); OnChanged("PauseText"); } }

        /// <summary>
        /// A new source is created for every cycle, so cancelling one cycle never affects the next.
        /// </summary>
        private CancellationTokenSource _cts;
        private bool _lastFull;   // помни fullHash за Resume
        /// <summary>
        /// Once set by StartDemo, TogglePause only flips the simulated pause and never touches
        /// _cts.
        /// </summary>
        private bool _demoMode;
        /// <summary>
        /// Created on the first RunAsync and reused by every later cycle.
        /// </summary>
        private ClientUpdater _updater;

        /// <summary>
        /// Отменя цикъла, като временно подменя текущия SynchronizationContext с такъв,
        /// който поглъща изключенията от отмяна; след Cancel() истинският контекст се възстановява.
        /// Останалите изключения се предават на извикващия.
        /// </summary>
        private static void CancelQuietly(CancellationTokenSource cts)
        {
            if (cts == null) return;
            SynchronizationContext prev = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new QuietCancelContext());
            // Cancel runs registered callbacks synchronously on this thread, so any callback that
            // uses the current context gets the quiet one; an AggregateException made only of
            // cancellations is swallowed here.
            try { cts.Cancel(); }
            catch (Exception ex) { if (!App.IsCancellation(ex)) throw; }
            finally { SynchronizationContext.SetSynchronizationContext(prev); }
        }

        private void TogglePause()
        {
            if (_demoMode)
            {
                IsPaused = !IsPaused;
                StatusLine = IsPaused ? "Paused" : "Downloading... (demo)";
                if (IsPaused) { SpeedText = "—"; RemainingText = "—"; }
                return;
            }
            if (IsBusy)
            {
                StatusLine = "Pausing...";
                // The cycle's own OperationCanceledException handler later sets IsPaused and shows
                // "Paused"; until then only "Pausing..." is shown.
                CancelQuietly(_cts);
                return;
            }
            // На пауза: пускаме цикъла отново със същия режим на проверка.
            if (IsPaused) RunAsync(_lastFull);
        }
        private void Play()
        {
            string exe = Path.Combine(_installDir, "system", "L2.exe");
            if (!File.Exists(exe))
            {
                Info("The client is not downloaded in this folder yet (system\\L2.exe is missing).");
                return;
            }
            try
            {
                // The working directory is set to the system folder so the game starts from the
                // folder that holds L2.exe.
                Process.Start(new ProcessStartInfo(exe)
                {
                    WorkingDirectory = Path.GetDirectoryName(exe),
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Info("Could not start the game: " + ex.Message);
            }
        }
        /// <summary>
        /// Отваря инсталационната директория в Explorer.
        /// </summary>
        private void OpenFolder()
        {
            // BaseDirectory normally ends with a backslash, and a backslash before the closing
            // quote would escape the quote on the command line, so it is trimmed.
            try { Process.Start("explorer.exe", "\"" + _installDir.TrimEnd('\\') + "\""); }
            catch { }
        }
        private static void OpenUrl(string url)
        {
            // A missing or non-string command parameter arrives here as null and is ignored.
            if (string.IsNullOrEmpty(url)) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }
        private static void Info(string msg) { MessageBox.Show(msg, "BelleVel", MessageBoxButton.OK, MessageBoxImage.Information); }

        /// <summary>Един цикъл: бърза проверка или пълна проверка по хеш (fullHash), после изтегляне.</summary>
        private async Task RunAsync(bool fullHash)
        {
            // Guards against a second cycle; the Play and Repair commands are also disabled while
            // busy.
            if (IsBusy) return;
            // Remembered so Resume repeats the same quick or full check.
            _lastFull = fullHash;
            IsPaused = false;
            IsBusy = true;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            if (_updater == null) _updater = new ClientUpdater(_cfg, null);
            ResetProgress();
            try
            {
                // Whichever check returns a message first is shown; only an unwritable folder
                // stops the cycle, and other folder warnings let it continue.
                var warning = ClientUpdater.WarnAboutFolder(_installDir) ?? SelfUpdater.CheckWritable(_installDir);
                if (warning != null)
                {
                    Info(warning);
                    // Без право на запис в директорията изтеглянето няма смисъл.
                    if (SelfUpdater.CheckWritable(_installDir) != null) { StatusLine = "Error: folder is read-only"; return; }
                }

                StatusLine = "Connecting...";
                // A badly signed manifest surfaces as SignatureException and is caught below
                // before any file is touched.
                var manifest = await _updater.FetchManifestAsync(ct);

                StatusLine  = fullHash ? "Verifying files..." : "Checking files...";
                var plan = await _updater.PlanAsync(manifest, _installDir, fullHash,
                    new Progress<ScanProgress>(p =>
                    {
                        CurrentFile = p.File;
                        // A zero Total would divide by zero, so it reads as 0%; for example, Done
                        // 30 of Total 120 gives 25%.
                        Percent     = p.Total == 0 ? 0 : 100.0 * p.Done / p.Total;
                    }), ct);

                // Nothing to download: progress is cleared and the bar is shown full.
                if (plan.UpToDate)
                {
                    ResetProgress();
                    Percent = 100;
                    StatusLine = "Ready";
                    return;
                }

                string totalGb = Gb(plan.BytesToDownload);
                StatusLine = "0.00 / " + totalGb;

                // Progress<T> posts each report to the context captured here, so these property
                // writes run where the window's bindings expect them.
                var errors = await _updater.ApplyAsync(plan, _installDir, new Progress<DownloadProgress>(p =>
                {
                    // Reports queued before cancellation can arrive after the pause; dropping them
                    // keeps them from overwriting the paused display.
                    if (IsPaused) return;
                    CurrentFile = p.CurrentFile;
                    Percent     = p.Percent;
                    FilePercent = p.FilePercent;
                    StatusLine  = GbNumber(p.TotalDone) + " / " + totalGb;
                    // Bytes per second become MiB/s with one decimal, so 10485760 shows "10.0
                    // MB/s".
                    SpeedText   = (p.SpeedBytesPerSec / (1024.0 * 1024)).ToString("F1", Inv) + " MB/s";
                    RemainingText = p.Remaining.HasValue ? Hms(p.Remaining.Value) : "—";
                }), ct);

                ResetProgress();
                if (errors.Count > 0)
                {
                    // At most three errors are listed, so five failures read "5 file(s) failed: a;
                    // b; c; ...".
                    Fail(errors.Count + " file(s) failed: "
                        + string.Join("; ", errors.Take(3)) + (errors.Count > 3 ? "; ..." : ""));
                    return;
                }

                Percent = 100;
                StatusLine = "Ready";
            }
            catch (OperationCanceledException)
            {
                // Cancellation is how Pause stops a cycle, so it becomes the paused state rather
                // than an error.
                IsPaused = true;
                SpeedText = "—";
                RemainingText = "—";
                StatusLine = "Paused";
            }
            catch (SignatureException ex)
            {
                // The message says whether an existing system\L2.exe still lets the user play.
                bool havePlayable = File.Exists(Path.Combine(_installDir, "system", "L2.exe"));
                Fail("Update rejected: the server's update info is not properly signed. No files were changed."
                    + (havePlayable ? " You can still play. " : " ") + ex.Message);
            }
            catch (IOException ex)
            {
                // I/O failures, such as a full disk or a locked file, are shown with their own
                // message.
                Fail(ex.Message);
            }
            catch (Exception ex)
            {
                bool havePlayable = File.Exists(Path.Combine(_installDir, "system", "L2.exe"));
                Fail((havePlayable ? "Update server unavailable. You can still play. " : "Cannot download the client. ") + ex.Message);
            }
            finally
            {
                IsBusy = false;
                // RelayCommand hooks CommandManager.RequerySuggested, so this makes WPF
                // re-evaluate every CanExecute now that IsBusy changed.
                CommandManager.InvalidateRequerySuggested();   // включва бутоните отново
            }
        }
        /// <summary>
        /// Leaves Percent untouched, so the bar still shows how far the cycle got.
        /// </summary>
        private void Fail(string msg)
        {
            StatusLine = "Error";
            SpeedText = "—";
            Info(msg);
        }
        private void ResetProgress()
        {
            Percent = 0;
            FilePercent = 0;
            CurrentFile = "—";
            SpeedText = "—";
            RemainingText = "—";
        }

        /// <summary>
        /// Демо: симулира изтегляне на клиент от около 6.5 GB със скорост 8–12 MB/s и поддържа пауза.
        /// </summary>
        private void StartDemo()
        {
            // IsBusy enables Pause and disables Play and Repair through their CanExecute checks,
            // just as a real cycle does.
            _demoMode = true;
            IsBusy = true;
            StatusLine = "Downloading... (demo)";
            var files = new[] { "system/L2.exe", "system/Interface.u", "maps/17_22.unr", "sysloc/korean/L2.ini", "animations/LineageNPCs.ukx", "sounds/Music.uax" };
            double total = 6.4961380352e+09, done = 0;
            _demoTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            var rnd = new Random();
            _demoTimer.Tick += (s, e) =>
            {
                if (IsPaused) { SpeedText = "—"; return; }   // на пауза няма скорост
                // A random speed from 8 to 12 MiB/s is picked on each tick.
                double bytesPerSec = (8 + rnd.NextDouble() * 4) * 1024 * 1024;
                // Each 100 ms tick adds a tenth of a second's worth of bytes, and Math.Min pins
                // done to exactly total at the end.
                done = Math.Min(total, done + bytesPerSec / 10);
                Percent = 100.0 * done / total;
                // The file bar wraps every 4% of overall progress; overall 10% gives (10×25)%100 =
                // 50%.
                FilePercent = (Percent * 25) % 100;
                // The shown file changes every 4%; overall 30% gives index 7 % 6 = 1,
                // "system/Interface.u".
                CurrentFile = files[((int)(Percent / 4)) % files.Length];
                SpeedText = (bytesPerSec / (1024.0 * 1024)).ToString("F1", Inv) + " MB/s";
                RemainingText = Hms(TimeSpan.FromSeconds((total - done) / bytesPerSec));
                // At the end the timer stops, and clearing IsBusy lets Play enable on the next
                // requery.
                if (done >= total) { _demoTimer.Stop(); IsBusy = false; StatusLine = "Ready"; }
            };
            _demoTimer.Start();
        }
        private static string Gb(long bytes)
        {
            // Binary gigabytes with two decimals, so 1610612736 bytes shows "1.50 GB".
            return (bytes / (1024.0 * 1024 * 1024)).ToString("F2", Inv) + " GB";
        }
        private static string GbNumber(long bytes)
        {
            return (bytes / (1024.0 * 1024 * 1024)).ToString("F2", Inv);
        }
        private static string Hms(TimeSpan t)
        {
            // Hours appear only from one hour up and are not padded: 3725 s gives "1:02:05" and
            // 125 s gives "02:05".
            return t.TotalHours >= 1 ? (int)t.TotalHours + ":" + t.Minutes.ToString("D2") + ":" + t.Seconds.ToString("D2")
                                              : t.Minutes.ToString("D2") + ":" + t.Seconds.ToString("D2");
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged([CallerMemberName] string n = null)
        { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
        private void Set<T>(ref T field, T value, [CallerMemberName] string n = null)
        {
            // Equal values return early and raise no PropertyChanged event; the caller's name
            // becomes the property name.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value; OnChanged(n);
        }
    }
}
