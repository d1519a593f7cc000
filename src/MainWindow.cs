/*
 * Runs a WPF installer window that loads the saved install state, fetches the newest release, may
 * replace itself with a newer app build, and then routes to one screen. Screens are Grid panels
 * swapped by ShowPanel, and a single loader element is moved between the check and work panels.
 * Install, update and uninstall jobs set a shared busy flag that blocks closing, report progress
 * through ReportWork, and end on a done or message panel. Command-line switches are read once in
 * the constructor and steer routing. A message screen keeps its primary-button action in msgAction
 * until MsgPrimary_Click runs it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using FenleNix.Core;

namespace FenleNix
{
    // The whole app lives here: shell, aurora blobs, loader animation, and one state router.
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Kept whole so SelfUpdate and RelaunchElevated can pass the same switches to the new
        /// process, and so Route can look up "--game".
        /// </summary>
        private readonly string[] args;
        private readonly bool autoUpdate;
        private readonly bool relaunch;
        private readonly bool uninstallMode;
        private readonly bool noSelfUpdate;

        /// <summary>
        /// Saved install state from State.Load; every routing branch reads it, and apply or the
        /// agent toggle writes it back with Save.
        /// </summary>
        private State st;
        /// <summary>
        /// Newest release from the server, or null when fetching failed; null is treated as offline
        /// throughout.
        /// </summary>
        private Release latest;
        /// <summary>
        /// Game folder that the next apply targets; set by Route and by Browse_Click.
        /// </summary>
        private string game;
        /// <summary>
        /// Panel now visible; ShowPanel compares against it to hide the old panel and skip
        /// re-animating the same one.
        /// </summary>
        private Grid current;
        private Func<Task> msgAction;
        /// <summary>
        /// True while an apply or uninstall runs; the Closing handler refuses to close while it is
        /// set.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set only after a successful uninstall, so that closing the window schedules deletion of
        /// the app.
        /// </summary>
        private bool removed;
        /// <summary>
        /// Highest progress fraction shown in the current work run; ShowWork resets it to zero.
        /// </summary>
        private double shown;

        public MainWindow(string[] args)
        {
            this.args = args;
            autoUpdate = args.Contains("--update");
            relaunch = args.Contains("--relaunch");
            uninstallMode = args.Contains("--uninstall");
            noSelfUpdate = args.Contains("--no-selfupdate");
            InitializeComponent();
            AppVersionText.Text = "App v" + Paths.AppVersionText + "  ·  mods.example";
            // Keeps the clip rectangle equal to the content root's current size, so panels sliding
            // in are cut at its edges.
            ContentRoot.SizeChanged += (s, e) =>
                ContentClip.Rect = new Rect(0, 0, ContentRoot.ActualWidth, ContentRoot.ActualHeight);
            Loaded += OnLoaded;
            Closing += (s, e) =>
            {
                // Also blocks Close() calls made from code, which is why every job path clears
                // busy before it closes the window.
                if (busy) { e.Cancel = true; return; }
                if (removed) SystemIntegration.ScheduleSelfDelete();
            };
        }

        // -------------------------------------------------------------- boot

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            ((Storyboard)Resources["Aurora"]).Begin(this, true);
            ((Storyboard)Resources["LoaderSpin"]).Begin(this, true);
            ((Storyboard)Resources["Shimmer"]).Begin(this, true);

            // Must run before any routing, since every branch below reads st.
            st = State.Load();

            // Uninstall-only mode skips the network fetch and self-update entirely.
            if (uninstallMode)
            {
                if (st.Installed) ShowPanel(PanelUninstall);
                else ShowMessage("ok", "Nothing to remove", "FenleNix is not installed on this PC.", "Close", CloseAsync);
                return;
            }

            ShowCheck("Looking for the newest version...");
            await Task.Delay(500);
            try
            {
                latest = await Remote.FetchLatest();
            }
            catch (Exception ex)
            {
                // A failed fetch is only logged; latest stays null and Route treats the run as
                // offline.
                Paths.Log("latest.json failed: " + ex.Message);
                latest = null;
            }
            if (latest != null && latest.Mods > 0) HlMods.Text = latest.Mods + " mods in one go";

            // A true result means a new process was started and this window is closing, so routing
            // must stop here; the relaunched process gets --no-selfupdate and so does not repeat
            // this step.
            if (latest != null && !noSelfUpdate && await SelfUpdate()) return; // restarting

            Route();
        }

        /// <summary>
        /// Decision order: if installed and the server is newer, apply automatically or show
        /// Update; if installed and current with --update and --relaunch, start the game; if
        /// installed otherwise, show Ready; if not installed and offline, show an error; otherwise
        /// show Install.
        /// </summary>
        private void Route()
        {
            if (st.Installed)
            {
                game = st.GamePath;
                // A positive comparison means the server version is newer; with latest null this
                // branch is skipped and the offline Ready screen is shown.
                if (latest != null && Paths.CompareVersions(latest.Version, st.Version) > 0)
                {
                    // RunApply is not awaited here; it catches its own errors and shows them on a
                    // message panel.
                    if (autoUpdate) { RunApply(true); return; }
                    ShowUpdate();
                }
                else if (autoUpdate && relaunch)
                {
                    // With --update and --relaunch there is nothing to apply, so the game is
                    // started at once.
                    SystemIntegration.PlayGame();
                    Close();
                }
                else
                {
                    // already up to date (or offline): open straight to the Ready screen — no
                    // second click to get back in the game
                    ShowReady(latest == null);
                }
                return;
            }

            if (latest == null)
            {
                // The retry shows the check panel and calls RetryLatest, which runs Route again,
                // so repeated failures return to this same message.
                ShowMessage("error", "Can't reach the update server", "Check your internet connection and try again. If it keeps happening, tell Jonas.",
                            "Try again", async () => { ShowCheck("Looking for the newest version..."); await RetryLatest(); });
                return;
            }

            // An explicit "--game <path>" wins, then the saved path, then GameLocator.Find; e.g.
            // args {"--game", "D:\\G"} gives i = 0 and 1 < 2, so "D:\\G" is normalized, while a
            // trailing "--game" with no value falls back.
            int i = Array.IndexOf(args, "--game");
            game = i >= 0 && i + 1 < args.Length ? GameLocator.Normalize(args[i + 1]) : st.GamePath ?? GameLocator.Find();
            ShowInstall();
        }

        private async Task RetryLatest()
        {
            await Task.Delay(400);
            // On failure latest keeps its old value, here null, so Route lands on the error
            // message again.
            try { latest = await Remote.FetchLatest(); } catch (Exception ex) { Paths.Log("retry failed: " + ex.Message); }
            Route();
        }

        /// <summary>
        /// Returns false, so boot continues normally, when there is no installer file, when the
        /// server's installer version is not newer, or when any step throws; returns true only
        /// after starting the new exe and closing this window.
        /// </summary>
        private async Task<bool> SelfUpdate()
        {
            if (string.IsNullOrEmpty(latest.InstallerFile) ||
                Paths.CompareVersions(latest.InstallerVersion, Paths.AppVersionText) <= 0)
                return false;

            try
            {
                ShowCheck("Updating the app to v" + latest.InstallerVersion + "...");
                string tmp = Path.Combine(Paths.AppDir, "FenleNix.new.exe");
                await Remote.Download(latest.InstallerFile, latest.InstallerSha, tmp);

                string target = tmp;
                // When running from the installed location, the agent is stopped and the installed
                // exe replaced first, and the installed path is launched; otherwise the downloaded
                // file is launched where it lies.
                if (SystemIntegration.RunningInstalled)
                {
                    SystemIntegration.StopAgent();
                    SystemIntegration.ReplaceInstalledExe(tmp);
                    target = Paths.InstalledExe;
                }
                // Arguments containing spaces are re-quoted and --no-selfupdate is added; e.g.
                // {"--game", "C:\\My Games"} becomes --game "C:\My Games" --no-selfupdate.
                string rest = string.Join(" ", args.Select(x => x.Contains(' ') ? "\"" + x + "\"" : x).Concat(new[] { "--no-selfupdate" }));
                Process.Start(new ProcessStartInfo(target, rest) { UseShellExecute = false });
                Paths.Log("self-update " + Paths.AppVersionText + " -> " + latest.InstallerVersion);
                Close();
                return true;
            }
            catch (Exception ex)
            {
                Paths.Log("self-update failed: " + ex.Message);
                return false;
            }
        }

        // ----------------------------------------------------------- panels

        private void ShowPanel(Grid p)
        {
            // Loader is a single element and can sit in only one host, so both hosts are emptied
            // before it is placed in the target one.
            if (p == PanelCheck || p == PanelWork)
            {
                var host = p == PanelCheck ? LoaderHostCheck : LoaderHostWork;
                if (host.Content != Loader)
                {
                    LoaderHostCheck.Content = null;
                    LoaderHostWork.Content = null;
                    host.Content = Loader;
                }
            }
            // Showing the panel already visible only keeps the updated text; the loader move above
            // still runs.
            if (current == p) return;
            if (current != null) current.Visibility = Visibility.Collapsed;
            current = p;
            p.Visibility = Visibility.Visible;
            // gentle lift + fade, like a card arriving
            var lift = new TranslateTransform(0, 16);
            p.RenderTransform = lift;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            p.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });
            lift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(16, 0, TimeSpan.FromMilliseconds(380)) { EasingFunction = ease });
        }

        private void ShowCheck(string text)
        {
            CheckText.Text = text;
            ShowPanel(PanelCheck);
        }

        private void ShowInstall()
        {
            bool found = GameLocator.IsGameDir(game);
            GameLabel.Text = found ? "Palworld found" : "Palworld not found";
            GamePathText.Text = found ? game : "Click Change and pick Palworld.exe in your Steam library";
            GameIcon.Text = found ? "\uE7FC" : "\uE7BA";
            BrowseButton.Content = found ? "Change" : "Find it";
            // Install stays disabled until a folder passes IsGameDir.
            InstallButton.IsEnabled = found;
            InstallTitle.Text = "Get the FenleNix pack";
            // The release-date part is left out when Released is empty.
            InstallSub.Text = "Version " + latest.Version + (string.IsNullOrEmpty(latest.Released) ? "" : "  ·  released " + latest.Released)
                            + ". Installs everything you need to play on the server.";
            // Mb returns an empty string when Size is zero.
            InstallSize.Text = latest.FileCount + " files  ·  " + Mb(latest.Size);
            ShowPanel(PanelInstall);
        }

        private void ShowReady(bool offline)
        {
            // Callers pass offline as latest == null.
            ReadyEyebrow.Text = offline ? "INSTALLED  ·  OFFLINE" : "UP TO DATE";
            ReadyTitle.Text = "FenleNix v" + st.Version;
            ReadySub.Text = offline ? "Couldn't check for updates right now. You can still play." : "You have the newest version. Have fun out there!";
            ReadyPath.Text = st.GamePath;
            ReadyAgentToggle.IsChecked = st.Agent;
            ShowPanel(PanelReady);
        }

        private void ShowUpdate()
        {
            UpdateTitle.Text = "Version " + latest.Version + " is here";
            UpdateSub.Text = "You have v" + st.Version + ". Updating only downloads what changed.";
            UpdateNotes.Text = string.IsNullOrWhiteSpace(latest.Notes) ? "Bug fixes and improvements." : latest.Notes;
            ShowPanel(PanelUpdate);
        }

        /// <summary>
        /// "ok" and "error" get their own colours and icon; any other kind, such as "warn", falls
        /// to the warning style.
        /// </summary>
        private void ShowMessage(string kind, string title, string body, string primary, Func<Task> action)
        {
            string bg, fg, icon;
            switch (kind)
            {
                case "ok": bg = "#2634D399"; fg = "#FF6EE7B7"; icon = "\uE73E"; break; // check
                case "error": bg = "#26F43F5E"; fg = "#FFFF8FA3"; icon = "\uE783"; break; // error
                default: bg = "#26FBBF24"; fg = "#FFFCD34D"; icon = "\uE7BA"; break; // warning
            }
            MsgBadge.Background = (Brush)new BrushConverter().ConvertFromString(bg);
            MsgIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(fg);
            MsgIcon.Text = icon;
            MsgTitle.Text = title;
            MsgBody.Text = body;
            MsgPrimary.Content = primary;
            msgAction = action;
            // close-only screens have one button; a choice gets primary + ghost secondary
            MsgSecondary.Visibility = primary == "Close" ? Visibility.Collapsed : Visibility.Visible;
            ShowPanel(PanelMessage);
        }

        private void ShowWork(string title)
        {
            WorkTitle.Text = title;
            WorkDetail.Text = "";
            WorkPercent.Text = "0%";
            // Passing null removes the running width animation; without this, the animation's held
            // value would override the Width = 0 set next.
            FillHost.BeginAnimation(WidthProperty, null);
            FillHost.Width = 0;
            shown = 0;
            ShowPanel(PanelWork);
        }

        private void ReportWork(Step s)
        {
            WorkTitle.Text = s.Title;
            WorkDetail.Text = s.Detail ?? "";
            // A negative fraction marks an indeterminate step; title and detail update but the bar
            // keeps its value.
            if (s.Fraction < 0) return; // "working on it" steps keep the last value
            // Downloading fills 5–85%, Installing 85–100%, and other steps use their raw fraction;
            // e.g. Downloading at 0.5 gives 0.05 + 0.40 = 0.45, shown as "45%".
            double v = s.Title == "Downloading" ? 0.05 + 0.80 * s.Fraction :
                       s.Title == "Installing" ? 0.85 + 0.15 * s.Fraction :
                       s.Fraction;
            // E.g. a raw-fraction step of 0.3 arriving after Downloading reached 0.45 is dropped,
            // so the bar never shrinks.
            if (v < shown) return; // never go backwards
            shown = v;
            WorkPercent.Text = Math.Round(v * 100) + "%";
            // The target width is taken from the track's current width, and the animation starts
            // from the bar's present width.
            double w = Math.Max(0, Track.ActualWidth * v);
            FillHost.BeginAnimation(WidthProperty, new DoubleAnimation(w, TimeSpan.FromMilliseconds(220)));
        }

        // ------------------------------------------------------------- run

        private async Task WaitForGameClosed()
        {
            if (!Paths.GameRunning()) return;
            WorkTitle.Text = "Waiting for Palworld to close";
            WorkDetail.Text = "Close the game - this continues by itself.";
            while (Paths.GameRunning()) await Task.Delay(800);
            await Task.Delay(1200);
        }

        /// <summary>
        /// Refuses to start if the game folder no longer passes IsGameDir; otherwise blocks
        /// closing, waits for the game, applies the manifest, saves state, registers, and shows
        /// Done. Access denial offers elevation; any other error offers a retry in the same mode.
        /// </summary>
        private async Task RunApply(bool isUpdate)
        {
            if (!GameLocator.IsGameDir(game))
            {
                ShowMessage("error", "Palworld not found", "The game folder " + game + " is gone. Reinstall to pick it again.", "Close", CloseAsync);
                return;
            }

            busy = true;
            CloseButton.IsEnabled = false;
            ShowWork(isUpdate ? "Updating" : "Installing");
            try
            {
                await WaitForGameClosed();
                SystemIntegration.InstallSelf();

                var man = await Remote.FetchManifest(latest);
                // Progress<T> captures the UI synchronization context at construction, so
                // ReportWork runs on the UI thread even if Engine.Apply reports from elsewhere.
                var prog = new Progress<Step>(ReportWork);
                await Engine.Apply(game, man, st, prog);

                // An update keeps the stored agent choice; a fresh install takes it from the
                // install screen's toggle.
                bool agent = isUpdate ? st.Agent : AgentToggle.IsChecked == true;
                st.Agent = agent;
                st.Save();
                // The last argument can be true only on a fresh install with DesktopToggle
                // checked.
                SystemIntegration.Register(man.Version, agent, !isUpdate && DesktopToggle.IsChecked == true);

                // Forces the bar to 100% whatever the engine last reported.
                ReportWork(new Step { Title = "Installing", Detail = "Done", Fraction = 1 });
                await Task.Delay(350);
                // Cleared before ShowDone and the relaunch Close(), since the Closing handler
                // would otherwise cancel that close.
                busy = false;
                CloseButton.IsEnabled = true;

                ShowDone(isUpdate, man.Version);
                if (relaunch)
                {
                    DoneSub.Text = "Starting Palworld...";
                    await Task.Delay(1800);
                    SystemIntegration.PlayGame();
                    Close();
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Paths.Log("apply denied: " + ex);
                busy = false;
                CloseButton.IsEnabled = true;
                ShowMessage("warn", "Windows blocked the files",
                            "The Palworld folder needs administrator rights on this PC. Try again as administrator.",
                            "Run as administrator", RelaunchElevated);
            }
            catch (Exception ex)
            {
                Paths.Log("apply failed: " + ex);
                busy = false;
                CloseButton.IsEnabled = true;
                // The retry re-runs the same mode, install or update.
                ShowMessage("error", "Something went wrong", ex.Message, "Try again", () => RunApply(isUpdate));
            }
        }

        private void ShowDone(bool isUpdate, string version)
        {
            DoneTitle.Text = isUpdate ? "Updated!" : "You're all set!";
            DoneSub.Text = "FenleNix v" + version + " is installed. Press F2 in game to open the hub.";
            ShowPanel(PanelDone);
            ((Storyboard)Resources["Success"]).Begin(this);
        }

        /// <summary>
        /// The "runas" verb needs UseShellExecute = true; if elevation is declined, Process.Start
        /// throws, the exception is logged, and the window stays open on the message.
        /// </summary>
        private Task RelaunchElevated()
        {
            try
            {
                Process.Start(new ProcessStartInfo(Paths.CurrentExe, string.Join(" ", args.Select(x => x.Contains(' ') ? "\"" + x + "\"" : x).Concat(new[] { "--no-selfupdate" })))
                {
                    UseShellExecute = true,
                    Verb = "runas"
                });
                Close();
            }
            catch (Exception ex) { Paths.Log("elevate cancelled: " + ex.Message); }
            return Task.CompletedTask;
        }

        // ------------------------------------------------------ uninstall

        private Task CloseAsync() { Close(); return Task.CompletedTask; }

        private async void Install_Click(object sender, RoutedEventArgs e) { await RunApply(false); }
        private async void Update_Click(object sender, RoutedEventArgs e) { await RunApply(true); }

        /// <summary>
        /// Repair needs a release to apply, so when offline it fetches one first; it always runs as
        /// an update, which keeps the stored agent choice.
        /// </summary>
        private async void Repair_Click(object sender, RoutedEventArgs e)
        {
            if (latest == null)
            {
                ShowCheck("Looking for the newest version...");
                try { latest = await Remote.FetchLatest(); }
                catch
                {
                    ShowMessage("error", "Can't reach the update server", "Repair needs an internet connection.", "Close", CloseAsync);
                    return;
                }
            }
            await RunApply(true);
        }

        private void AskUninstall_Click(object sender, RoutedEventArgs e) { ShowPanel(PanelUninstall); }

        private void CancelUninstall_Click(object sender, RoutedEventArgs e)
        {
            // In uninstall-only mode there is no other screen to return to, so the window closes;
            // otherwise Route rebuilds the right screen.
            if (uninstallMode) Close(); else Route();
        }

        private async void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            busy = true;
            CloseButton.IsEnabled = false;
            ShowWork("Removing mods");
            try
            {
                await WaitForGameClosed();
                var prog = new Progress<Step>(ReportWork);
                // Engine.Uninstall runs on a worker thread, and progress still reaches the UI
                // thread through the Progress instance.
                await Task.Run(() => Engine.Uninstall(st, prog));
                SystemIntegration.Unregister();
                // Marks removal so the Closing handler schedules self-deletion.
                removed = true;
                busy = false;
                CloseButton.IsEnabled = true;
                ShowMessage("ok", "FenleNix was removed", "Palworld is back to how it was. Your saves were not touched.", "Close", CloseAsync);
            }
            catch (Exception ex)
            {
                Paths.Log("uninstall failed: " + ex);
                busy = false;
                CloseButton.IsEnabled = true;
                // The retry calls the handler again with null sender and args, which the handler
                // never reads.
                ShowMessage("error", "Couldn't remove everything", ex.Message, "Try again", async () => { Uninstall_Click(null, null); await Task.CompletedTask; });
            }
        }

        // ----------------------------------------------------- misc clicks

        private void Play_Click(object sender, RoutedEventArgs e)
        {
            SystemIntegration.PlayGame();
            Close();
        }

        private void ReadyAgent_Click(object sender, RoutedEventArgs e)
        {
            st.Agent = ReadyAgentToggle.IsChecked == true;
            st.Save();
            // Autostart is switched to match the toggle right after the state is saved.
            SystemIntegration.SetAutostart(st.Agent);
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Pick Palworld.exe in your Steam library",
                Filter = "Palworld|Palworld.exe;Palworld-Win64-Shipping.exe|All files|*.*",
                CheckFileExists = true
            };
            // The dialog opens in the current folder only if that folder is valid.
            if (GameLocator.IsGameDir(game)) dlg.InitialDirectory = game;
            if (dlg.ShowDialog(this) != true) return;
            // Takes the picked exe's folder; Normalize returning null means it was not recognized
            // as the game folder.
            string dir = GameLocator.Normalize(Path.GetDirectoryName(dlg.FileName));
            if (dir == null)
            {
                MessageBox.Show(this, "That doesn't look like the Palworld folder. Pick Palworld.exe in steamapps\\common\\Palworld.", "FenleNix");
                return;
            }
            game = dir;
            ShowInstall();
        }

        private async void MsgPrimary_Click(object sender, RoutedEventArgs e)
        {
            if (msgAction != null) await msgAction();
        }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
        private void Minimize_Click(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        private void Drag_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        /// <summary>
        /// Converts bytes to whole megabytes; e.g. 52428800 / 1048576 = 50 gives "50 MB", and 0 or
        /// less gives an empty string.
        /// </summary>
        private static string Mb(long b) { return b > 0 ? (b / 1048576.0).ToString("0") + " MB" : ""; }
    }
}
