/*
 * Watches USB for iPhones, remembers when each phone last received a signed build and which
 * version it was, and re-signs and installs an IPA through an external signing engine before the
 * 7-day validity runs out. Poll runs every 3 seconds on the UI dispatcher: it picks the connected
 * phone and decides whether to open the window, start a 5-second countdown or start a quiet
 * refresh. Longer work is a state machine on the phase field, stepped by workTimer ticks through
 * Work: countdown, login, update (waiting for the newest IPA from the website download or the
 * scheduled updater task), then installing. Engine output is collected by background reader
 * threads into one lock-guarded buffer that the ticks parse, and the download thread reports back
 * only through volatile fields. The personal/public mode is fixed at construction and decides
 * where data and IPAs live and how new versions arrive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Web.Script.Serialization;

namespace BuildYourFuture
{
    /* Two behaviours, policy is: "plug in iPhone | if 3 days or less left, open, otherwise don't"
         PUBLIC VERSION (no update-ipa.ps1): downloads the app from the website, then:
           - iPhone plugged in + 3 days or less -> open, countdown 5s -> Refresh now
           - newer version on the website -> quietly refresh in the background
         PERSONAL VERSION (update-ipa.ps1 next to the exe, everything local):
           - iPhone plugged in + 3 days or less -> open with countdown -> Refresh now
           - updater task put a new IPA in ipa-branch/ -> quietly refresh in the background */
    class Installer
    {
        /// <summary>
        /// Passed as the custom identifier in every sign command, so each install uses this same
        /// identifier.
        /// </summary>
        const string BundleId = "com.belvavio.selfimprovement";
        const string WebsiteBase = "https://buildyourfuture.example/";
        const string AppleInfoUrl = "https://developer.apple.com/support/compare-memberships/";
        /// <summary>
        /// Validity length used by the day arithmetic: DaysLeft subtracts elapsed days from it, and
        /// the expiry date and days bar are computed against it.
        /// </summary>
        const int ValidDays = 7;
        /// <summary>
        /// Poll threshold: a phone at or below this many days, or with no install record, opens the
        /// window and, with auto-refresh on, starts a countdown.
        /// </summary>
        const int OpenAtDaysLeft = 3;

        // single-instance: a second launch signals this handle to show the window
        readonly EventWaitHandle showSignal;
        /// <summary>
        /// When true, Start leaves the window hidden and only the tray icon shows.
        /// </summary>
        readonly bool startInTray;

        // ---- paths -------------------------------------------------------------
        readonly string root, dataDir, ipaDir, workDir;
        /// <summary>
        /// The engine and icon are looked up next to the exe in both modes; state, settings and log
        /// files follow dataDir.
        /// </summary>
        readonly string engine, stateFile, settingsFile, logFile, logoPath, icoPath;
        readonly bool personal;   // true = found update-ipa.ps1 next to the exe

        // ---- UI --------------------------------------------------------------
        Window win;
        TextBlock subtitle, deviceTitle, deviceSub, daysNumber, daysLabel, daysSub;
        TextBlock versionInstalled, versionNewest, versionBadgeText;
        TextBlock accountText, statusText, footer, autoSub;
        System.Windows.Shapes.Ellipse deviceDot;
        Border daysBar, versionBadge;
        Button minBtn, closeBtn, loginBtn, loginGoBtn, refreshBtn;
        StackPanel loginForm, codePanel;
        TextBox emailBox, codeBox;
        PasswordBox passwordBox;
        CheckBox autoSwitch;
        System.Windows.Documents.Hyperlink appleLink;
        System.Windows.Forms.NotifyIcon trayIcon;
        /// <summary>
        /// pollTimer has a fixed 3-second interval; workTimer is shared by all phases and each
        /// phase starter sets its interval before starting it (1 s countdown, 500 ms login, 700 ms
        /// update, 1 s installing).
        /// </summary>
        DispatcherTimer pollTimer, workTimer;

        // ---- state -----------------------------------------------------------
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        string phase = "idle";          // idle, countdown, login, update, installing
        string loginStage = "creds";   // creds, wait, code, checking
        /// <summary>
        /// Ids seen on the previous Poll; comparing against them detects a phone that has just
        /// appeared, so arrival handling runs once per plug-in.
        /// </summary>
        List<string> known = new List<string>();
        /// <summary>
        /// Seconds remaining in the countdown, decremented by Work.
        /// </summary>
        int count;
        /// <summary>
        /// udid is the first connected phone in sorted order and is only reassigned while idle or
        /// counting down, so it stays fixed through login, update and install. version is the text
        /// of the IPA being installed and is what SaveInstall records.
        /// </summary>
        string udid = null, account = "", version = "";
        /// <summary>
        /// started times the current login, update or install step for its timeout. lastAutoAttempt
        /// limits automatic retries in Poll to one per 60 minutes. lastRemoteCheck starts at
        /// launch, so the periodic website check first fires 3 hours in.
        /// </summary>
        DateTime started = DateTime.Now, lastAutoAttempt = DateTime.MinValue, lastRemoteCheck = DateTime.Now;
        /// <summary>
        /// quietRefresh comes from a reason starting with "quiet" and keeps the window hidden when
        /// installing begins; quitting is what lets the Closing handler allow a real close.
        /// </summary>
        bool quietRefresh = false, quitting = false;
        /// <summary>
        /// One engine process slot shared by login and install; each start disposes the previous
        /// one first.
        /// </summary>
        Process proc = null;
        /// <summary>
        /// Filled by the reader threads and read by the timer ticks; every access locks on this
        /// object.
        /// </summary>
        readonly StringBuilder procOut = new StringBuilder();
        /// <summary>
        /// The download thread writes these; downloadRun numbers each run so that only the newest
        /// run may set downloadDone and downloadError.
        /// </summary>
        volatile bool downloadDone = false;
        volatile int downloadRun = 0;
        volatile string downloadError = null;
        /// <summary>
        /// Write time of updater.log taken when a personal refresh starts; UpdateTick treats any
        /// later write as the updater having finished.
        /// </summary>
        DateTime updaterLogStamp;

        /// <summary>
        /// Only computes paths and creates folders; Start must run afterwards, because every other
        /// member relies on the window controls it loads.
        /// </summary>
        public Installer(EventWaitHandle showSignal, bool tray)
        {
            this.showSignal = showSignal;
            this.startInTray = tray;
            root = AppDomain.CurrentDomain.BaseDirectory;
            // The mode is decided once here, from whether the script file sits beside the exe.
            personal = File.Exists(Path.Combine(root, "update-ipa.ps1"));
            // personal mode: everything lives next to the exe. Downloaded mode: everything lives
            // in Local AppData, where it downloads its own IPA.
            dataDir = personal
                ? root
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BuildYourFutureInstaller");
            // Personal mode installs from the updater's output folder beside the exe; public mode
            // from its own download folder under the data folder.
            ipaDir  = personal ? Path.Combine(root, "ipa-branch") : Path.Combine(dataDir, "download");
            workDir = Path.Combine(dataDir, "refresh-work");
            engine = Path.Combine(root, "engine", "plumesign.exe");
            stateFile = Path.Combine(dataDir, "iphone-state.json");
            settingsFile = Path.Combine(dataDir, "installer-settings.json");
            logFile = Path.Combine(dataDir, "iphone-helper.log");
            icoPath = Path.Combine(root, "installer.ico");
            // Logo: icon.png next to the exe, otherwise site/icon.png.
            logoPath = new[] { Path.Combine(root, "icon.png"), Path.Combine(root, "site", "icon.png") }
                .FirstOrDefault(File.Exists);
            // Folders are created up front so later writes, the engine's work copy and the
            // download's File.Move find them; CreateDirectory does nothing when the folder exists.
            Directory.CreateDirectory(dataDir);
            Directory.CreateDirectory(workDir);
            Directory.CreateDirectory(ipaDir);
        }

        // ---- startup ---------------------------------------------------------
        public void Start()
        {
            // The window layout comes from an embedded XAML resource, and the controls below are
            // then looked up by their x:Name.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("window.xaml"))
                win = (Window)System.Windows.Markup.XamlReader.Load(stream);

            // Find uses an "as" cast, so a missing or differently typed element yields null here
            // and only fails later, where the field is first used.
            subtitle        = Find<TextBlock>("Subtitle");
            deviceDot       = Find<System.Windows.Shapes.Ellipse>("DeviceDot");
            deviceTitle     = Find<TextBlock>("DeviceTitle");
            deviceSub       = Find<TextBlock>("DeviceSub");
            daysNumber      = Find<TextBlock>("DaysNumber");
            daysLabel       = Find<TextBlock>("DaysLabel");
            daysSub         = Find<TextBlock>("DaysSub");
            daysBar         = Find<Border>("DaysBar");
            versionInstalled = Find<TextBlock>("VersionInstalled");
            versionNewest   = Find<TextBlock>("VersionNewest");
            versionBadge    = Find<Border>("VersionBadge");
            versionBadgeText = Find<TextBlock>("VersionBadgeText");
            accountText     = Find<TextBlock>("AccountText");
            loginBtn        = Find<Button>("LoginBtn");
            loginForm       = Find<StackPanel>("LoginForm");
            emailBox        = Find<TextBox>("EmailBox");
            passwordBox     = Find<PasswordBox>("PasswordBox");
            codePanel       = Find<StackPanel>("CodePanel");
            codeBox         = Find<TextBox>("CodeBox");
            loginGoBtn      = Find<Button>("LoginGoBtn");
            // The direct cast throws right away if the element is missing or of another type,
            // unlike Find.
            appleLink       = (System.Windows.Documents.Hyperlink)win.FindName("AppleLink");
            refreshBtn      = Find<Button>("RefreshBtn");
            autoSwitch      = Find<CheckBox>("AutoSwitch");
            autoSub         = Find<TextBlock>("AutoSub");
            statusText      = Find<TextBlock>("StatusText");
            footer          = Find<TextBlock>("Footer");
            minBtn          = Find<Button>("MinBtn");
            closeBtn        = Find<Button>("CloseBtn");

            // The logo is optional; without an icon.png the window keeps its default image and
            // icon.
            if (logoPath != null)
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.UriSource = new Uri(logoPath);
                // OnLoad decodes the whole image during EndInit, so the file is not kept open
                // afterwards.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.EndInit();
                Find<Image>("Logo").Source = img;
                win.Icon = img;
            }

            // Subtitle and footer text differ only by mode.
            subtitle.Text = personal ? "Installer  -  your admin version" : "Installer  -  auto refresh";
            footer.Text = personal
                ? "Installs your admin IPA. Signs with your Apple ID (built-in engine). No Sideloadly needed."
                : "Installs Build Your Future from buildyourfuture.example. Signs with your Apple ID (built-in engine). No Sideloadly needed.";
            SetupTray();

            // DragMove throws if the left button is no longer down when it runs; the catch
            // swallows that.
            Find<Grid>("TitleBar").MouseLeftButtonDown += (s, e) => { try { win.DragMove(); } catch { } };
            // Minimise hides the window to the tray instead of minimising it to the taskbar.
            minBtn.Click += (s, e) => win.Hide();
            closeBtn.Click += (s, e) =>
            {
                win.Hide();
                trayIcon.ShowBalloonTip(3000, "Build Your Future", "Still running in the tray. Plug in your iPhone to refresh.", System.Windows.Forms.ToolTipIcon.Info);
            };
            // Any close other than Quit, such as Alt+F4, is cancelled and turned into a hide, so
            // polling keeps running.
            win.Closing += (s, e) =>
            {
                if (!quitting) { e.Cancel = true; win.Hide(); }
            };

            // Toggles the form; ShowLoginForm also resets it to the credential stage either way.
            loginBtn.Click += (s, e) => ShowLoginForm(loginForm.Visibility != Visibility.Visible);
            loginGoBtn.Click += (s, e) =>
            {
                // One button serves both stages: it sends the code while Apple is waiting for one
                // and starts a login otherwise.
                if (loginStage == "code") SendLoginCode(); else StartLogin();
            };
            // StartLogin ignores calls unless idle or counting down, so pressing Enter again
            // during a login does nothing.
            passwordBox.KeyDown += (s, e) => { if (e.Key == Key.Return) StartLogin(); };
            codeBox.KeyDown += (s, e) => { if (e.Key == Key.Return && loginStage == "code") SendLoginCode(); };
            appleLink.Click += (s, e) => OpenUrl(AppleInfoUrl);
            // During a countdown the refresh button is labelled Cancel. Cancelling leaves
            // lastAutoAttempt set, so Poll does not restart the attempt within the hour.
            refreshBtn.Click += (s, e) =>
            {
                if (phase == "countdown") { workTimer.Stop(); phase = "idle"; SetStatus("Auto-refresh cancelled.", "#9AA4B5"); UpdateView(); }
                else StartRefresh("manual");
            };

            // LoadSettings returns true when nothing valid is stored, so auto-refresh starts on.
            bool auto = LoadSettings();
            autoSwitch.IsChecked = auto;
            autoSwitch.Click += (s, e) =>
            {
                bool on = autoSwitch.IsChecked == true;
                SaveSettings(on);
                // Only the public mode manages the Windows startup shortcut.
                if (!personal) SetStartWithWindows(on);
                SetStatus(on ? "Auto-refresh is on." : "Auto-refresh is off.", "#9AA4B5");
            };
            if (!personal)
            {
                autoSub.Text = "Opens at 3 days left, updates quietly (starts with Windows)";
                if (auto) SetStartWithWindows(true);   // auto-repair after a move/update
            }

            // Both timers are DispatcherTimers, so Poll and Work run on the UI thread, can touch
            // controls directly and never run at the same time.
            pollTimer = new DispatcherTimer();
            pollTimer.Interval = TimeSpan.FromSeconds(3);
            pollTimer.Tick += (s, e) => Poll();
            workTimer = new DispatcherTimer();
            workTimer.Tick += (s, e) => Work();

            Log("Installer started (" + (personal ? "personal" : "public") + ")");
            // UpdateAccount runs the engine synchronously, so the account is known before the
            // first UpdateView and Poll; the startup website check only fetches the version text,
            // not the IPA.
            EnsureShortcuts();
            UpdateAccount();
            if (!personal) StartDownload(false);   // public version: check the website for a newer version
            UpdateView();
            pollTimer.Start();
            // Launched with tray mode, the window stays hidden until the tray, a second launch or
            // Poll shows it.
            if (!startInTray) ShowMain();
        }

        /// <summary>
        /// Returns null when the name is missing or the element has another type.
        /// </summary>
        T Find<T>(string name) where T : class { return win.FindName(name) as T; }

        /// <summary>
        /// The tray menu and double-click are the ways back to a hidden window, and Quit is the
        /// only path that really exits.
        /// </summary>
        void SetupTray()
        {
            trayIcon = new System.Windows.Forms.NotifyIcon();
            try
            {
                // Loads a 32x32 image from the .ico file; a missing file or a load error falls
                // back to the generic application icon.
                if (File.Exists(icoPath)) trayIcon.Icon = new System.Drawing.Icon(icoPath, 32, 32);
                else trayIcon.Icon = System.Drawing.SystemIcons.Application;
            }
            catch { trayIcon.Icon = System.Drawing.SystemIcons.Application; }
            trayIcon.Text = "Build Your Future Installer";
            trayIcon.Visible = true;
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("Open", null, (s, e) => ShowMain());
            // Shows the window first; StartRefresh then refuses on its own when no phone is
            // connected or work is already running.
            menu.Items.Add("Refresh now", null, (s, e) => { ShowMain(); StartRefresh("manual"); });
            menu.Items.Add("-");
            menu.Items.Add("Quit", null, (s, e) => Quit());
            trayIcon.ContextMenuStrip = menu;
            trayIcon.DoubleClick += (s, e) => ShowMain();
        }

        /// <summary>
        /// Called from the tray, Poll, the single-instance signal and UpdateTick, so it must cope
        /// with a hidden or minimised window.
        /// </summary>
        void ShowMain()
        {
            win.Show();
            if (win.WindowState == WindowState.Minimized) win.WindowState = WindowState.Normal;
            win.Activate();
            // Setting Topmost on and straight off brings the window in front of other windows
            // without leaving it pinned there.
            win.Topmost = true; win.Topmost = false;
        }

        /// <summary>
        /// quitting is set before Close so the Closing handler lets the window close; the tray icon
        /// is hidden and disposed so it does not linger after shutdown.
        /// </summary>
        void Quit()
        {
            quitting = true;
            trayIcon.Visible = false;
            trayIcon.Dispose();
            win.Close();
            System.Windows.Application.Current.Shutdown();
        }

        // ---- small helpers ---------------------------------------------------
        void Log(string message)
        {
            // Each line is prefixed with a local timestamp; write failures are swallowed so
            // logging never interrupts the flow.
            try { File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine, Encoding.UTF8); }
            catch { }
        }

        /// <summary>
        /// Accepts any color text BrushConverter understands; an unparseable string throws.
        /// </summary>
        static Brush BrushOf(string hex)
        {
            return (Brush)new BrushConverter().ConvertFromString(hex);
        }

        /// <summary>
        /// Every status message goes through here; callers pass one of a few fixed colors by
        /// meaning.
        /// </summary>
        void SetStatus(string text, string color = "#7090FF")
        {
            statusText.Text = text;
            statusText.Foreground = BrushOf(color);
        }

        static void OpenUrl(string url)
        {
            // Shell execution opens the URL with the default handler; any failure is ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        // ---- settings ----------------------------------------------------------
        bool LoadSettings()
        {
            // Only a stored JSON boolean under autoRefresh is used; a missing file, unreadable
            // JSON or another value type falls through to the default.
            try
            {
                if (File.Exists(settingsFile))
                {
                    var data = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(settingsFile));
                    object v;
                    if (data != null && data.TryGetValue("autoRefresh", out v) && v is bool) return (bool)v;
                }
            }
            catch { }
            return true;            // on by default
        }

        void SaveSettings(bool autoRefresh)
        {
            // Rewrites the whole file with this one key; a failed write is ignored, so the setting
            // may not survive a restart.
            try { File.WriteAllText(settingsFile, json.Serialize(new Dictionary<string, object> { { "autoRefresh", autoRefresh } })); }
            catch { }
        }

        // ---- state: when each iPhone was refreshed last ------------------------
        // Format: {udid: {"installedAt": ISO date, "version": version text}}
        Dictionary<string, Dictionary<string, object>> LoadState()
        {
            // Nested JSON objects deserialize as dictionaries; entries whose value is not an
            // object are dropped, and any read or parse error gives an empty state, which makes
            // every phone look never installed.
            try
            {
                if (File.Exists(stateFile))
                {
                    var data = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(stateFile));
                    var result = new Dictionary<string, Dictionary<string, object>>();
                    if (data != null)
                        foreach (var pair in data)
                        {
                            var inner = pair.Value as Dictionary<string, object>;
                            if (inner != null) result[pair.Key] = inner;
                        }
                    return result;
                }
            }
            catch { }
            return new Dictionary<string, Dictionary<string, object>>();
        }

        /// <summary>
        /// Read-modify-write of the whole state file: only this phone's entry is replaced. The "o"
        /// round-trip date format is what InstalledAt parses back with RoundtripKind.
        /// </summary>
        void SaveInstall(string id, string ver)
        {
            var all = LoadState();
            all[id] = new Dictionary<string, object> {
                { "installedAt", DateTime.Now.ToString("o") },
                { "version", ver } };
            try { File.WriteAllText(stateFile, json.Serialize(all)); } catch { }
        }

        string LastUdid()
        {
            // UpdateView uses this to keep showing the last stored phone's days when nothing is
            // plugged in; null when the state is empty.
            return LoadState().Keys.LastOrDefault();
        }

        /// <summary>
        /// Returns local time, or null when the id is null, unknown, or its date cannot be parsed.
        /// </summary>
        DateTime? InstalledAt(string id)
        {
            var all = LoadState();
            Dictionary<string, object> info;
            if (id == null || !all.TryGetValue(id, out info)) return null;
            object value;
            DateTime parsed;
            if (info.TryGetValue("installedAt", out value) && value != null &&
                DateTime.TryParse(value.ToString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out parsed))
                return parsed.ToLocalTime();
            return null;
        }

        /// <summary>
        /// Returns an empty string, never null, when the id or its version is unknown; callers test
        /// Length.
        /// </summary>
        string InstalledVersion(string id)
        {
            var all = LoadState();
            Dictionary<string, object> info;
            object value;
            if (id != null && all.TryGetValue(id, out info) && info.TryGetValue("version", out value) && value != null)
                return value.ToString();
            return "";
        }

        /// <summary>
        /// Rounds partial days up and clamps at 0. Installed 2.3 days ago: 7 - 2.3 = 4.7, shown as
        /// 5. Installed 0.01 days ago: 6.99, shown as 7. Installed 8 days ago: -1, clamped to 0.
        /// Null when there is no record.
        /// </summary>
        int? DaysLeft(string id)
        {
            var at = InstalledAt(id);
            if (at == null) return null;
            double left = ValidDays - (DateTime.Now - at.Value).TotalDays;
            return (int)Math.Max(0, Math.Ceiling(left));
        }

        /// <summary>
        /// Trimmed file text from the IPA folder, or an empty string if it is missing or
        /// unreadable.
        /// </summary>
        string ReadText(string name)
        {
            string p = Path.Combine(ipaDir, name);
            try { return File.Exists(p) ? File.ReadAllText(p).Trim() : ""; } catch { return ""; }
        }

        /// <summary>
        /// In personal mode an admin IPA adds " (admin)". This suffixed text is what gets saved as
        /// the installed version, and NewestVersion returns the same form in that mode, so
        /// comparisons still match.
        /// </summary>
        string LocalVersion()
        {
            string v = ReadText("VERSION.txt");
            if (v.Length > 0 && personal &&
                (File.Exists(Path.Combine(ipaDir, "BuildYourFuture-Admin-Free.ipa")) ||
                 File.Exists(Path.Combine(ipaDir, "BuildYourFuture-Admin.ipa"))))
                v += " (admin)";
            return v;
        }

        /// <summary>
        /// In public mode the download thread writes REMOTE_VERSION.txt on every website check, so
        /// this reflects the website even before the IPA is fetched; otherwise it falls back to the
        /// local VERSION.txt.
        /// </summary>
        string NewestVersion()
        {
            if (!personal)
            {
                string remote = ReadText("REMOTE_VERSION.txt");
                if (remote.Length > 0) return remote;
            }
            return LocalVersion();
        }

        /// <summary>
        /// Returns the first file found in priority order; in personal mode the admin builds win
        /// over the plain ones. Null when none exist.
        /// </summary>
        string IpaToInstall()
        {
            string[] names = personal
                ? new[] { "BuildYourFuture-Admin-Free.ipa", "BuildYourFuture-Admin.ipa", "BuildYourFuture-Free.ipa", "BuildYourFuture.ipa" }
                : new[] { "BuildYourFuture-Free.ipa", "BuildYourFuture.ipa" };
            foreach (string n in names)
            {
                string p = Path.Combine(ipaDir, n);
                if (File.Exists(p)) return p;
            }
            return null;
        }

        /// <summary>
        /// True only when both versions are known and their text differs; any textual difference
        /// counts.
        /// </summary>
        bool HasNewVersion(string id)
        {
            string mine = InstalledVersion(id), newest = NewestVersion();
            return mine.Length > 0 && newest.Length > 0 && mine != newest;
        }

        // Is this iPhone due for a refresh?
        bool NeedsRefresh(string id)
        {
            // True when there is no install record, 5 or fewer days remain, the installed version
            // is unknown, or a known newest version differs. Example: 4 days left gives true. Only
            // the post-login check uses this.
            int? left = DaysLeft(id);
            string mine = InstalledVersion(id), newest = NewestVersion();
            return left == null || left <= 5 || mine.Length == 0 || (newest.Length > 0 && mine != newest);
        }

        // ---- iPhone detection (USB devices via WMI) ----------------------------
        static List<string> ConnectedIPhones()
        {
            // A WMI error yields an empty list, which the rest of the code treats as nothing
            // plugged in.
            var ids = new List<string>();
            try
            {
                // Matches PnP devices whose id starts with the given USB prefix; inside the WQL
                // string the doubled backslash stands for one backslash.
                using (var searcher = new ManagementObjectSearcher(
                    @"SELECT DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB\\VID_05AC&PID_12%'"))
                {
                    foreach (ManagementObject device in searcher.Get())
                    {
                        string deviceId = (device["DeviceID"] ?? "").ToString();
                        // The serial is the last backslash-separated segment of the PnP device id.
                        string serial = deviceId.Split('\\').Last();
                        // A 24-hex-digit serial becomes 8 digits, a dash and the other 16,
                        // uppercased, e.g. 00008030001A2B3C4D5E6F70 becomes
                        // 00008030-001A2B3C4D5E6F70. A 40-digit serial is lowercased. Any other
                        // form is skipped.
                        if (Regex.IsMatch(serial, "^[0-9A-Fa-f]{24}$"))
                            ids.Add((serial.Substring(0, 8) + "-" + serial.Substring(8)).ToUpperInvariant());
                        else if (Regex.IsMatch(serial, "^[0-9A-Fa-f]{40}$"))
                            ids.Add(serial.ToLowerInvariant());
                    }
                }
            }
            catch { }
            // De-duplicated and sorted, so ids[0] in Poll picks the same phone on every tick while
            // the set is unchanged.
            return ids.Distinct().OrderBy(x => x).ToList();
        }

        // usbmux (local TCP) device id for the given udid
        static string UsbmuxDeviceId(string udid)
        {
            // Asks the local usbmux service on port 27015 for its device list and returns the
            // numeric DeviceID whose SerialNumber matches the udid once dashes are removed; the
            // engine gets this number, not the udid. Any error or no match gives null, which
            // UpdateTick reports as the phone not being ready.
            try
            {
                string plist =
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                    "<plist version=\"1.0\"><dict>" +
                    "<key>MessageType</key><string>ListDevices</string>" +
                    "<key>ClientVersionString</key><string>BuildYourFuture</string>" +
                    "<key>ProgName</key><string>BuildYourFuture</string>" +
                    "</dict></plist>";
                byte[] payload = Encoding.UTF8.GetBytes(plist);
                using (var client = new TcpClient())
                {
                    client.Connect("127.0.0.1", 27015);
                    NetworkStream stream = client.GetStream();
                    stream.ReadTimeout = 5000;
                    byte[] header = new byte[16];
                    // Four 32-bit header fields in machine byte order: the first is the total
                    // message length, 16 header bytes plus the payload; the other three are fixed
                    // values.
                    Array.Copy(BitConverter.GetBytes(16 + payload.Length), 0, header, 0, 4);
                    Array.Copy(BitConverter.GetBytes(1), 0, header, 4, 4);
                    Array.Copy(BitConverter.GetBytes(8), 0, header, 8, 4);
                    Array.Copy(BitConverter.GetBytes(1), 0, header, 12, 4);
                    stream.Write(header, 0, 16);
                    stream.Write(payload, 0, payload.Length);
                    // The reply header's first field is the total length, so the body is that
                    // total minus the 16 header bytes.
                    byte[] respHeader = ReadExactly(stream, 16);
                    int total = BitConverter.ToInt32(respHeader, 0);
                    string resp = Encoding.UTF8.GetString(ReadExactly(stream, total - 16));
                    string want = udid.Replace("-", "").ToUpperInvariant();
                    // Splits the reply into one segment per device: a DeviceID integer followed by
                    // everything up to the next DeviceID key or the end. Singleline lets . cross
                    // newlines, and the lazy match with the lookahead stops at the next device.
                    foreach (Match m in Regex.Matches(resp,
                        @"<key>DeviceID</key>\s*<integer>(\d+)</integer>(.*?)(?=<key>DeviceID</key>|$)",
                        RegexOptions.Singleline))
                    {
                        Match snMatch = Regex.Match(m.Groups[2].Value, @"<key>SerialNumber</key>\s*<string>([^<]+)</string>");
                        if (snMatch.Success &&
                            snMatch.Groups[1].Value.Replace("-", "").ToUpperInvariant() == want)
                            return m.Groups[1].Value;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Read may return fewer bytes than asked, so it loops; a zero read means the peer closed,
        /// which throws and is caught in UsbmuxDeviceId.
        /// </summary>
        static byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read <= 0) throw new IOException("connection closed");
                offset += read;
            }
            return buffer;
        }

        // ---- the signing engine ----------------------------------------------
        string RunEngineQuick(string args)
        {
            // stdin is closed so the engine cannot wait for input. stderr is read asynchronously
            // while stdout is read to the end, so neither pipe can fill and stall the engine.
            // ReadToEnd already waits for stdout to close, and the 15-second WaitForExit only
            // bounds what comes after. Any failure returns an empty string.
            try
            {
                var p = Process.Start(new ProcessStartInfo(engine, args)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    RedirectStandardInput = true
                });
                try
                {
                    p.StandardInput.Close();
                    var err = p.StandardError.ReadToEndAsync();
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(15000);
                    return output + err.Result;
                }
                finally { p.Dispose(); }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Empty when the engine file is missing, it reports no accounts, or no email-like text
        /// appears; otherwise the first email address in the output.
        /// </summary>
        string AppleAccount()
        {
            if (!File.Exists(engine)) return "";
            string info = RunEngineQuick("account list");
            if (info.Contains("No accounts found")) return "";
            Match m = Regex.Match(info, @"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}");
            return m.Success ? m.Value : "";
        }

        // Buffered engine runner. We read it continuously so its output doesn't block.
        Process StartEngine(string args, bool keepInput)
        {
            // Clearing the shared buffer means each tick parses only this run's output. keepInput
            // stays true for login, where the password and code are written to stdin later.
            lock (procOut) procOut.Clear();
            var psi = new ProcessStartInfo(engine, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                RedirectStandardInput = true
            };
            // Sets the engine's log level through RUST_LOG, so its progress lines reach the buffer
            // for InstallTick to show.
            psi.EnvironmentVariables["RUST_LOG"] = "info";
            var p = Process.Start(psi);
            if (!keepInput) p.StandardInput.Close();
            StartReader(p.StandardOutput);
            StartReader(p.StandardError);
            return p;
        }

        /// <summary>
        /// One background thread per stream appends 256-char chunks under the lock until end of
        /// stream or an error; as background threads they do not keep the app alive.
        /// </summary>
        void StartReader(StreamReader reader)
        {
            new Thread(() =>
            {
                var buf = new char[256];
                int read;
                try
                {
                    while ((read = reader.Read(buf, 0, buf.Length)) > 0)
                        lock (procOut) procOut.Append(buf, 0, read);
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// A snapshot copy, so callers can split and search it without holding the lock.
        /// </summary>
        string ProcText() { lock (procOut) return procOut.ToString(); }
        /// <summary>
        /// Removes one leading bracketed prefix and following spaces, e.g. "[INFO] Error: bad"
        /// becomes "Error: bad".
        /// </summary>
        static string CleanLine(string line) { return Regex.Replace(line ?? "", @"^\[[^\]]*\]\s*", "").Trim(); }

        // ---- login -----------------------------
        void ShowLoginForm(bool show)
        {
            // Whether showing or hiding, it returns the form to the credential stage with the code
            // panel hidden and cleared; the known account prefills an empty email box.
            loginForm.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            codePanel.Visibility = Visibility.Collapsed;
            codeBox.Text = "";
            loginGoBtn.Content = "Log in";
            loginGoBtn.IsEnabled = true;
            loginStage = "creds";
            if (show && emailBox.Text.Length == 0 && account.Length > 0)
                emailBox.Text = account;
        }

        void UpdateAccount()
        {
            // Runs the engine synchronously on the UI thread. During a login the form is left
            // untouched, so an in-progress code entry is not reset.
            account = AppleAccount();
            if (account.Length > 0)
            {
                accountText.Text = account;
                accountText.Foreground = BrushOf("#E8ECF4");
                loginBtn.Content = "Change";
                loginBtn.Visibility = Visibility.Visible;
                if (phase != "login") ShowLoginForm(false);
            }
            else
            {
                accountText.Text = "Log in once to start refreshing";
                accountText.Foreground = BrushOf("#FBBF24");
                loginBtn.Visibility = Visibility.Collapsed;
                if (phase != "login") ShowLoginForm(true);
            }
        }

        void StartLogin()
        {
            // Only allowed while idle or counting down; a login started during a countdown cancels
            // it by stopping workTimer and changing phase.
            if (phase != "idle" && phase != "countdown") return;
            // Quotes and whitespace are stripped so the email stays a single quoted argument on
            // the engine's command line.
            string email = Regex.Replace(emailBox.Text ?? "", "[\"\\s]", "");
            string password = passwordBox.Password;
            if (email.Length == 0 || password.Length == 0)
            { SetStatus("Type your Apple ID and password.", "#FBBF24"); return; }
            if (!File.Exists(engine))
            { SetStatus("The signing engine is missing (engine\\plumesign.exe).", "#F87171"); return; }
            workTimer.Stop();
            try
            {
                proc?.Dispose();
                proc = StartEngine("account login -u \"" + email + "\"", true);
            }
            catch (Exception ex)
            { SetStatus("Couldn't start the login: " + ex.Message, "#F87171"); return; }
            // The password travels over stdin rather than on the command line, and the box is
            // cleared right after.
            proc.StandardInput.WriteLine(password);
            proc.StandardInput.Flush();
            passwordBox.Clear(); password = null;
            // started bounds the login to 6 minutes in LoginTick.
            phase = "login"; loginStage = "wait"; started = DateTime.Now;
            loginGoBtn.IsEnabled = false; loginGoBtn.Content = "Logging in...";
            refreshBtn.IsEnabled = false;
            SetStatus("Logging in to Apple...", "#7090FF");
            workTimer.Interval = TimeSpan.FromMilliseconds(500);
            workTimer.Start();
        }

        void SendLoginCode()
        {
            string code = Regex.Replace(codeBox.Text ?? "", @"\s", "");
            if (code.Length == 0)
            { SetStatus("Type the code Apple sent you.", "#FBBF24"); return; }
            // If the engine has already exited there is nothing to send the code to, so the form
            // resets to the credential stage.
            if (proc == null || proc.HasExited) { ShowLoginForm(true); return; }
            proc.StandardInput.WriteLine(code);
            proc.StandardInput.Flush();
            loginStage = "checking";
            loginGoBtn.IsEnabled = false; loginGoBtn.Content = "Checking...";
            SetStatus("Checking the code with Apple...", "#7090FF");
        }

        void LoginFailed(string why)
        {
            // Kills the engine first so a stalled login cannot keep writing to the buffer or
            // waiting for stdin.
            try { if (proc != null && !proc.HasExited) proc.Kill(); } catch { }
            workTimer.Stop();
            phase = "idle";
            ShowLoginForm(true);
            SetStatus(why, "#F87171");
            Log("Apple ID login failed: " + why);
            UpdateView();
        }

        void LoginTick()
        {
            string output = ProcText();
            // Success is checked first, so error-like words earlier in the accumulated output
            // cannot override a completed login.
            if (output.Contains("Successfully logged"))
            {
                try { proc.WaitForExit(3000); } catch { }
                workTimer.Stop();
                phase = "idle";
                UpdateAccount();
                ShowLoginForm(false);
                SetStatus("Logged in as " + account + ". You only had to do this once.", "#34D399");
                Log("Apple ID login saved");
                UpdateView();
                // After logging in, a connected phone that NeedsRefresh reports as due with
                // auto-refresh on gets a countdown right away.
                if (udid != null && autoSwitch.IsChecked == true && NeedsRefresh(udid)) StartCountdown();
                return;
            }
            // The buffer keeps the prompt text, so the stage check stops the code panel from being
            // set up again on every tick.
            if (loginStage == "wait" && output.Contains("Enter the code sent"))
            {
                loginStage = "code";
                codePanel.Visibility = Visibility.Visible;
                loginGoBtn.Content = "Confirm code";
                loginGoBtn.IsEnabled = true;
                codeBox.Focus();
                SetStatus("Apple sent a code to your iPhone or Mac. Type it and press Confirm code.", "#7090FF");
                return;
            }
            string[] lines = output.Split('\n');
            // The last output line containing an error word, case-insensitive; any such line fails
            // the login even if the engine is still running.
            string error = lines.Where(l => Regex.IsMatch(l, @"(?i)\berror\b|failed|incorrect|invalid|panicked")).LastOrDefault();
            if (error != null || (proc != null && proc.HasExited))
            {
                string why = error != null ? CleanLine(error) : "Apple did not accept the login.";
                // Credential-related messages are replaced with one plain sentence.
                if (Regex.IsMatch(why, "(?i)password|credential|-22406|401|unauthor")) why = "Wrong Apple ID or password.";
                // Long engine messages are cut to 140 characters plus an ellipsis.
                if (why.Length > 140) why = why.Substring(0, 140) + "...";
                LoginFailed("Login didn't work: " + why + " Try again.");
                return;
            }
            // The 6-minute limit also covers a user who never types the code.
            if ((DateTime.Now - started).TotalMinutes > 6)
            { LoginFailed("Login took too long. Try again."); return; }
        }

        // ---- the UI -----------------------------------------------------------
        void UpdateView()
        {
            // Device card shows the connected phone; the day and version cards fall back to the
            // last stored phone.
            bool have = udid != null;
            if (have)
            {
                deviceDot.Fill = BrushOf("#34D399");
                deviceTitle.Text = "iPhone connected";
                // Shows at most the first 13 characters of the id.
                deviceSub.Text = "ID " + udid.Substring(0, Math.Min(13, udid.Length)) + "...";
            }
            else
            {
                deviceDot.Fill = BrushOf("#5B6475");
                deviceTitle.Text = "Plug in your iPhone";
                deviceSub.Text = "USB cable, phone unlocked";
            }
            string shown = udid ?? LastUdid();
            int? left = shown != null ? DaysLeft(shown) : (int?)null;
            DateTime? at = shown != null ? InstalledAt(shown) : (DateTime?)null;
            // No record (or no phone ever stored) shows a dash and an empty bar.
            if (left == null)
            {
                daysNumber.Text = "-";
                daysNumber.Foreground = BrushOf("#E8ECF4");
                daysLabel.Text = "not installed yet";
                daysSub.Text = "Refresh once to start the 7-day counter";
                daysBar.Width = 0;
            }
            else
            {
                daysNumber.Text = left.Value.ToString();
                daysLabel.Text = left.Value == 1 ? "day left" : "days left";
                daysSub.Text = "Expires " + at.Value.AddDays(ValidDays).ToString("ddd d MMM, HH:mm");
                // Color bands: one for 0 or 1 day, one for 2 days, one for 3 or more.
                string color = left.Value <= 1 ? "#F87171" : left.Value <= 2 ? "#FBBF24" : "#34D399";
                daysNumber.Foreground = BrushOf(color);
                daysBar.Background = BrushOf(color);
                // Bar width is 362 times the share of 7 days left, at least 6: 3 days gives 362 *
                // 3/7, about 155; 0 days gives 6.
                daysBar.Width = Math.Max(6, 362.0 * Math.Min(1.0, left.Value / (double)ValidDays));
            }
            string newest = NewestVersion();
            string mine = shown != null ? InstalledVersion(shown) : "";
            versionInstalled.Text = "On your iPhone: " + (mine.Length > 0 ? mine : "unknown");
            versionNewest.Text = "Newest: " + (newest.Length > 0 ? newest : "checking...");
            // "Up to date" needs both versions known and equal; an unknown installed version shows
            // "Update available".
            if (mine.Length > 0 && newest.Length > 0 && mine == newest)
            {
                versionBadgeText.Text = "Up to date";
                versionBadgeText.Foreground = BrushOf("#34D399");
                versionBadge.Background = BrushOf("#10291F");
                versionBadge.BorderBrush = BrushOf("#1F5A3F");
            }
            else
            {
                versionBadgeText.Text = "Update available";
                versionBadgeText.Foreground = BrushOf("#FBBF24");
                versionBadge.Background = BrushOf("#2A2410");
                versionBadge.BorderBrush = BrushOf("#5A4A1F");
            }
            // Buttons are only reset while idle, so the labels set during countdown, login or
            // refresh are not overwritten.
            if (phase == "idle")
            {
                refreshBtn.IsEnabled = have;
                refreshBtn.Content = have ? "Refresh now" : "Plug in your iPhone to refresh";
                loginBtn.IsEnabled = true;
            }
        }

        void RefreshFailed(string why)
        {
            // Returns to idle and stops workTimer; the balloon tip reports the failure even when
            // the window is hidden.
            Log("Refresh failed for " + udid + ": " + why);
            phase = "idle";
            workTimer.Stop();
            SetStatus(why, "#F87171");
            UpdateView();
            trayIcon.ShowBalloonTip(6000, "Build Your Future", why, System.Windows.Forms.ToolTipIcon.Warning);
        }

        // ---- refresh flow ----------------------------------------------------
        void StartRefresh(string reason)
        {
            // Guards: a connected phone, not already busy, the engine present and a known account;
            // without an account it opens the login form instead.
            if (udid == null)
            { SetStatus("Plug in your iPhone first.", "#FBBF24"); return; }
            if (phase != "idle" && phase != "countdown") return;
            // A reason starting with "quiet" keeps the window hidden when the install begins.
            quietRefresh = reason.StartsWith("quiet");
            if (!File.Exists(engine))
            { RefreshFailed("The signing engine is missing (engine\\plumesign.exe)."); return; }
            // Queries the engine again only when no account is cached.
            if (account.Length == 0) UpdateAccount();
            if (account.Length == 0)
            {
                phase = "idle";
                SetStatus("Log in with your Apple ID first (one time), under Apple ID.", "#FBBF24");
                ShowLoginForm(true);
                UpdateView();
                return;
            }
            // Phase update makes Work wait in UpdateTick for the newest IPA before signing.
            phase = "update";   // wait for the newest version, then install
            refreshBtn.IsEnabled = false; loginBtn.IsEnabled = false;
            refreshBtn.Content = "Refreshing...";
            SetStatus("Getting the newest version...", "#7090FF");
            started = DateTime.Now;
            // Personal mode records the updater log's write time, then asks Task Scheduler to run
            // the updater task; if that fails, UpdateTick still waits 25 seconds and installs what
            // is local. Public mode instead starts a download that also fetches the IPA.
            if (personal)
            {
                string updLog = Path.Combine(root, "updater.log");
                updaterLogStamp = File.Exists(updLog) ? File.GetLastWriteTime(updLog) : DateTime.MinValue;
                try
                {
                    Process.Start(new ProcessStartInfo("schtasks.exe", "/run /tn \"SelfImprovement IPA Updater\"")
                    { UseShellExecute = false, CreateNoWindow = true });
                }
                catch { }
            }
            else StartDownload(true);   // public version: download the newest IPA
            Log("Refresh started for " + udid + " (" + reason + ")");
            workTimer.Interval = TimeSpan.FromMilliseconds(700);
            workTimer.Start();
        }

        void StartDownload(bool needIpa)
        {
            // These are reset before the thread starts, so a result left over from an earlier
            // check cannot satisfy the next wait; only the newest run sets them afterwards.
            int run = ++downloadRun;
            // Cleared on the UI thread before the thread starts, so UpdateTick cannot see a result
            // from an earlier check.
            downloadDone = false;
            downloadError = null;
            new Thread(() =>
            {
                try
                {
                    // Forces TLS 1.2 for the whole process before the requests.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    using (var wc = new WebClient())
                    {
                        wc.Headers[HttpRequestHeader.UserAgent] = "BuildYourFutureInstaller";
                        // The tick-count query string makes each request URL unique, so a cached
                        // copy is not returned.
                        string remote = wc.DownloadString(WebsiteBase + "VERSION.txt?t=" + DateTime.Now.Ticks).Trim();
                        string localPath = Path.Combine(ipaDir, "VERSION.txt");
                        string ipaPath = Path.Combine(ipaDir, "BuildYourFuture-Free.ipa");
                        string local = File.Exists(localPath) ? File.ReadAllText(localPath).Trim() : "";
                        // The remote version is stored even on version-only checks, so
                        // NewestVersion reflects the website between refreshes.
                        if (remote.Length > 0)
                            File.WriteAllText(Path.Combine(ipaDir, "REMOTE_VERSION.txt"), remote);
                        // The IPA is only downloaded when asked for and either the versions differ
                        // or the file is missing.
                        if (needIpa && (remote != local || !File.Exists(ipaPath)))
                        {
                            // Downloading to a temporary name and then moving means IpaToInstall
                            // never sees a half-written IPA; VERSION.txt is written only after the
                            // move, so the local version changes only once the new file is in
                            // place.
                            string temp = ipaPath + ".download";
                            wc.DownloadFile(WebsiteBase + "BuildYourFuture-Free.ipa?t=" + DateTime.Now.Ticks, temp);
                            if (File.Exists(ipaPath)) File.Delete(ipaPath);
                            File.Move(temp, ipaPath);
                            File.WriteAllText(localPath, remote);
                        }
                    }
                }
                catch (Exception ex) { if (run == downloadRun) downloadError = ex.Message; }
                // Done is set after errors too; UpdateTick then decides from downloadError whether
                // an older local IPA can be used.
                if (run == downloadRun) downloadDone = true;
            }) { IsBackground = true }.Start();
        }

        void StartCountdown()
        {
            // Five 1-second ticks; the refresh starts on the tick that brings count to 0. The
            // countdown counts as an automatic attempt, so a cancelled one is not restarted by Poll.
            phase = "countdown"; count = 5; lastAutoAttempt = DateTime.Now;
            refreshBtn.IsEnabled = true;
            refreshBtn.Content = "Cancel  (auto-refresh in " + count + ")";
            SetStatus("Auto-refresh: installing the newest version...", "#7090FF");
            // One-second ticks; Poll cancels the countdown if the phone is unplugged.
            workTimer.Interval = TimeSpan.FromSeconds(1);
            workTimer.Start();
        }

        /// <summary>
        /// Work errors are logged and the timer keeps ticking, so a phase whose tick throws stays
        /// in that phase and retries on the next tick.
        /// </summary>
        void Work()
        {
            try
            {
                switch (phase)
                {
                    case "countdown":
                        // The fifth tick brings count to 0; the timer is stopped first because
                        // StartRefresh restarts it with its own interval.
                        count--;
                        if (count <= 0) { workTimer.Stop(); phase = "idle"; StartRefresh("auto"); }
                        else refreshBtn.Content = "Cancel  (auto-refresh in " + count + ")";
                        break;
                    case "login": LoginTick(); break;
                    case "update": UpdateTick(); break;
                    case "installing": InstallTick(); break;
                }
            }
            catch (Exception ex) { Log("Work error: " + ex.Message); }
        }

        void UpdateTick()
        {
            // Seconds since StartRefresh, used for the 25-second and 180-second waits.
            double seconds = (DateTime.Now - started).TotalSeconds;
            if (personal)
            {
                // personal: wait until the updater task has written its log (at most 25 seconds)
                string updLog = Path.Combine(root, "updater.log");
                // The updater counts as finished once its log is newer than the stamp from
                // StartRefresh; after 25 seconds it proceeds regardless.
                bool taskDone = File.Exists(updLog) && File.GetLastWriteTime(updLog) > updaterLogStamp;
                if (!taskDone && seconds < 25) return;
            }
            else
            {
                // Waits for the download thread up to 180 seconds, then proceeds with whatever is
                // local.
                if (!downloadDone && seconds < 180) return;
                // A download error only aborts when no IPA exists at all; otherwise the older
                // local IPA is installed.
                if (downloadError != null && IpaToInstall() == null)
                { RefreshFailed("Couldn't download the app: " + downloadError); return; }
            }
            // Either way, install the IPA that is available locally
            version = LocalVersion();
            UpdateView();
            string source = IpaToInstall();
            if (source == null)
            { RefreshFailed("Couldn't find the app to install. Check your internet."); return; }
            // Copy to the work folder: the original may be a file that is still being written.
            string ipa = Path.Combine(workDir, "install.ipa");
            // Overwrites the previous work copy; the engine signs this copy.
            File.Copy(source, ipa, true);
            // The phone must be visible to usbmux (unlocked, trusted), otherwise there is no
            // device id to sign for.
            string engineUdid = UsbmuxDeviceId(udid);
            if (engineUdid == null)
            { RefreshFailed("Your iPhone isn't ready: unlock it, tap Trust if it asks, and try again."); return; }
            try
            {
                proc?.Dispose();
                // stdin is closed for signing; the path is quoted, and the usbmux id and the fixed
                // identifier are passed as plain arguments.
                proc = StartEngine("sign --package \"" + ipa + "\" --apple-id --register-and-install --udid " +
                    engineUdid + " --custom-identifier " + BundleId, false);
            }
            catch (Exception ex) { RefreshFailed("Couldn't start the engine: " + ex.Message); return; }
            Log("Engine started for " + udid + " (" + version + ", " + Path.GetFileName(source) + ")");
            SetStatus("Signing " + version + " with your Apple ID and installing... keep your iPhone plugged in and unlocked.", "#7090FF");
            // Resets the clock for the 300-second install limit. workTimer is still running and
            // switches to 1-second ticks.
            started = DateTime.Now;
            phase = "installing";
            workTimer.Interval = TimeSpan.FromSeconds(1);
            // Manual and countdown refreshes bring the window up; quiet refreshes stay in the
            // tray.
            if (!quietRefresh) ShowMain();
        }

        void InstallTick()
        {
            string output = ProcText();
            // Shows the last non-empty output line, cleaned and cut to 110 characters, as live
            // progress.
            string shown = output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).LastOrDefault();
            if (shown != null)
            {
                // Show the last line the engine printed.
                string cleaned = CleanLine(shown);
                if (cleaned.Length > 110) cleaned = cleaned.Substring(0, 110) + "...";
                SetStatus("Installing " + version + "...  " + cleaned, "#7090FF");
            }
            // After 300 seconds a still-running engine is killed and the run counts as failed.
            bool timeout = (DateTime.Now - started).TotalSeconds > 300;
            if (!proc.HasExited && !timeout) return;
            if (timeout && !proc.HasExited) { try { proc.Kill(); } catch { } }
            // The reader threads may still hold the last chunks when the process exits, hence the
            // short pause before rereading.
            Thread.Sleep(200);   // let the readers catch up with the last output
            output = ProcText();
            // The full engine output is appended to the log on success and failure.
            try { File.AppendAllText(logFile, output + Environment.NewLine, Encoding.UTF8); } catch { }
            // The first line with ERROR, panicked or Error: (case-sensitive) marks a failure even
            // when the exit code is 0.
            string error = output.Split('\n').FirstOrDefault(l => Regex.IsMatch(l, @"\bERROR\b|panicked|Error:"));
            int code = 0;
            try { code = proc.ExitCode; } catch { }
            // Success needs no timeout, exit code 0 and no error line; only then is the install
            // date and version saved, which restarts the 7-day count.
            if (!timeout && code == 0 && error == null)
            {
                SaveInstall(udid, version);
                Log("Installed " + version + " on " + udid);
                phase = "idle";
                workTimer.Stop();
                SetStatus("Done! " + version + " is on your iPhone. 7 days left.", "#34D399");
                UpdateView();
                trayIcon.ShowBalloonTip(5000, "Build Your Future", "Refreshed: " + version + ", 7 days left.", System.Windows.Forms.ToolTipIcon.Info);
                return;
            }
            string why;
            // Reason order: timeout, then login or session messages anywhere in the output, then
            // the first error line, then the bare exit code.
            if (timeout) why = "Took too long.";
            else if (Regex.IsMatch(output, "(?i)login first|log in first|not logged in|no accounts found|invalid credentials|-22406|re-?authenticate|session (has )?expired|unauthori[sz]ed"))
                why = "Your Apple ID login needs to be renewed: log in again under Apple ID.";
            else if (error != null) why = CleanLine(error);
            else why = "The engine stopped (code " + code + ").";
            // Cut to 160 characters so the status line and balloon stay readable.
            if (why.Length > 160) why = why.Substring(0, 160) + "...";
            RefreshFailed("Refresh didn't work: " + why);
        }
        void Poll()
        {
            try
            {
                // A zero-timeout check, so a second launch's signal is picked up within one poll
                // without blocking the UI.
                if (showSignal.WaitOne(0)) ShowMain();
                List<string> ids = ConnectedIPhones();
                // Only the first new id is treated as an arrival on a given tick.
                string arrived = ids.FirstOrDefault(x => !known.Contains(x));
                known = ids;
                // udid only changes while idle or counting down; losing the phone during a
                // countdown cancels it.
                if (phase == "idle" || phase == "countdown")
                {
                    udid = ids.Count > 0 ? ids[0] : null;
                    if (phase == "countdown" && udid == null)
                    {
                        workTimer.Stop();
                        phase = "idle";
                        SetStatus("iPhone unplugged.", "#9AA4B5");
                    }
                }
                UpdateView();
                // Public mode re-checks the website every 3 hours, only while idle, fetching the
                // version text but not the IPA.
                if (!personal && phase == "idle" && (DateTime.Now - lastRemoteCheck).TotalHours >= 3)
                {
                    lastRemoteCheck = DateTime.Now;
                    StartDownload(false);   // check the website for a new version
                }
                if (arrived != null)
                {
                    Log("iPhone connected: " + arrived);
                    int? left = DaysLeft(arrived);
                    // Example: 3 days left, auto-refresh on and logged in gives the window and a
                    // countdown; 4 days left with a differing newest version gives a quiet
                    // refresh; 4 days and the same version gives the all-good message.
                    bool lowOrFresh = left == null || left <= OpenAtDaysLeft;
                    if (account.Length == 0)
                    {
                        if (lowOrFresh) ShowMain();
                        SetStatus("iPhone connected. Log in with your Apple ID once to start refreshing.", "#FBBF24");
                    }
                    else if (autoSwitch.IsChecked == true && phase == "idle")
                    {
                        // When lowOrFresh is false, left has a value, so the all-good message can
                        // read left.Value.
                        if (lowOrFresh)
                        {
                            ShowMain(); StartCountdown();
                        }
                        else if (HasNewVersion(arrived))
                        {
                            // Marks the attempt so the hourly retry below does not start another
                            // refresh right away.
                            lastAutoAttempt = DateTime.Now;
                            StartRefresh("quiet (new version " + NewestVersion() + ")");
                        }
                        else SetStatus("All good: newest version, " + left.Value + " days left.", "#34D399");
                    }
                    else if (phase == "idle")
                    {
                        if (lowOrFresh) ShowMain();
                        SetStatus("iPhone connected. Press Refresh now when you want.", "#7090FF");
                    }
                }
                else if (udid != null && account.Length > 0 && autoSwitch.IsChecked == true && phase == "idle")
                {
                    // Without a new arrival, a connected phone is retried at most once per 60
                    // minutes. Unlike the arrival path, fewDaysLeft needs an install record.
                    int? left = DaysLeft(udid);
                    bool fewDaysLeft = left != null && left <= OpenAtDaysLeft;
                    bool newVersion = HasNewVersion(udid);
                    if ((fewDaysLeft || newVersion) && (DateTime.Now - lastAutoAttempt).TotalMinutes > 60)
                    {
                        lastAutoAttempt = DateTime.Now;
                        // The reason does not start with "quiet", so the install shows the window;
                        // the version-only case stays quiet.
                        if (fewDaysLeft) { ShowMain(); StartRefresh("auto (" + left.Value + " days left)"); }
                        else StartRefresh("quiet (new version " + NewestVersion() + ")");
                    }
                }
            }
            catch (Exception ex) { Log("Poll error: " + ex.Message); }
        }

        /// <summary>
        /// Late-bound COM through the WScript.Shell ProgID: properties are set by reflection, the
        /// icon uses index 0, and Save writes the .lnk file. Exceptions reach the caller, which
        /// logs them.
        /// </summary>
        static void CreateShortcut(string lnk, string target, string args, string workDirectory, string icon, string description)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object shortcut = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod,
                null, shell, new object[] { lnk });
            Type st = shortcut.GetType();
            st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { target });
            st.InvokeMember("Arguments", BindingFlags.SetProperty, null, shortcut, new object[] { args });
            st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { workDirectory });
            if (icon != null)
                st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, new object[] { icon + ",0" });
            st.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, new object[] { description });
            st.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
        }

        // Creates the desktop and Start Menu shortcuts when they are missing.
        void EnsureShortcuts()
        {
            // Creates only missing shortcuts on the desktop and in the Start Menu programs folder;
            // existing ones are left as they are.
            try
            {
                string exe = Process.GetCurrentProcess().MainModule.FileName;
                string ico = File.Exists(icoPath) ? icoPath : null;
                foreach (var folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                               Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
                {
                    string lnk = Path.Combine(folder, "Build Your Future Installer.lnk");
                    if (!File.Exists(lnk))
                        CreateShortcut(lnk, exe, "", root, ico, "Refresh Build Your Future on your iPhone");
                }
            }
            catch (Exception ex) { Log("Shortcut error: " + ex.Message); }
        }

        // public version starts with Windows (in the tray), so refreshing doesn't depend on the user starting it
        void SetStartWithWindows(bool on)
        {
            // Turning on creates the Startup shortcut with the --tray argument only if it is
            // missing; turning off deletes it. Errors are logged, not shown.
            try
            {
                string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                    "Build Your Future Installer.lnk");
                if (on)
                {
                    if (!File.Exists(lnk))
                        CreateShortcut(lnk, Process.GetCurrentProcess().MainModule.FileName, "--tray", root,
                            File.Exists(icoPath) ? icoPath : null, "Build Your Future auto-refresh");
                }
                else if (File.Exists(lnk))
                    File.Delete(lnk);
            }
            catch (Exception ex) { Log("Startup shortcut error: " + ex.Message); }
        }
    }
}
