/*
 * Runs the application as a single tray-resident instance that keeps a chat with a server in sync
 * in the background. Startup claims a named mutex and, if another instance already holds it,
 * signals that instance to show its window and quits. Otherwise it loads settings, language, theme
 * and autostart, then builds the tray icon and the main window. A five-second dispatcher timer
 * drives message polling and a periodic fuller sync; both update the shared Messages and Problems
 * lists and raise the events the window listens to. A last-seen id stored in settings decides
 * unread counts and whether a tray balloon appears.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace PelteTor
{
    /// <summary>
    /// One chat message as received from the server; Dir "out" is what Unread, MarkSeen and
    /// notifications treat as a reply to the user.
    /// </summary>
    public sealed class ChatMsg
    {
        /// <summary>
        /// Server-assigned id; PollAsync uses it both to skip duplicates and, from the last
        /// message, as the "after" cursor for the next request.
        /// </summary>
        public long Id;
        public string Dir;
        public string Body;
        public bool Image;
        /// <summary>
        /// Local time converted from the server's timestamp; keeps the default value when parsing
        /// fails.
        /// </summary>
        public DateTime At;
    }

    public partial class App : Application
    {
        public static string Version
        {
            get
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                // Build is -1 when the assembly version has only two parts, so it is clamped; e.g.
                // 1.4 yields "1.4.0".
                return v.Major + "." + v.Minor + "." + Math.Max(0, v.Build);
            }
        }

        public static string ExePath
        {
            get { return Process.GetCurrentProcess().MainModule.FileName; }
        }

        /// <summary>
        /// Typed shortcut to the running Application; usable only once WPF has created this App.
        /// </summary>
        public static App Me
        {
            get { return (App)Current; }
        }

        public MainWindow Win;

        /// <summary>
        /// Chat history in arrival order; PollAsync only appends, and the last element's Id becomes
        /// the cursor for the next poll.
        /// </summary>
        public readonly List<ChatMsg> Messages = new List<ChatMsg>();
        /// <summary>
        /// Problem categories as key/label pairs, replaced in full on each successful sync.
        /// </summary>
        public readonly List<KeyValuePair<string, string>> Problems = new List<KeyValuePair<string, string>>();
        public event Action ContactsChanged;
        public event Action<List<ChatMsg>> MessagesAdded;
        public event Action UpdateFound;

        public bool Exiting;
        /// <summary>
        /// Refreshed by both sync and poll; poll counts any HTTP response, even an error status, as
        /// online.
        /// </summary>
        public bool Online;

        private Mutex _mutex;
        private EventWaitHandle _showSignal;
        private Forms.NotifyIcon _tray;
        private DispatcherTimer _timer;
        /// <summary>
        /// Number of five-second timer ticks; Tick derives both of its schedules from this counter.
        /// </summary>
        private int _ticks;
        /// <summary>
        /// Keeps the timer, sync and message sending from running two polls at the same time.
        /// </summary>
        private bool _polling;
        /// <summary>
        /// False until the first successful poll; until then polls request the full history from id
        /// 0.
        /// </summary>
        private bool _historyLoaded;

        static App()
        {
            // Registered in the static constructor so exceptions on any thread are logged from the
            // moment the type is first used, before OnStartup.
            AppDomain.CurrentDomain.UnhandledException += delegate (object s, UnhandledExceptionEventArgs a)
            {
                LogError(a.ExceptionObject as Exception);
            };
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            bool first;
            // Local namespace gives one instance per user session; first is false when another
            // process already owns the mutex.
            _mutex = new Mutex(true, "Local\\PelteTorApp_Mutex", out first);
            if (!first)
            {
                // A second launch only signals the running instance's show event and quits; a
                // failure to open the event is ignored because this process exits anyway.
                try { EventWaitHandle.OpenExisting("Local\\PelteTorApp_Show").Set(); }
                catch { }
                Shutdown();
                return;
            }
            // Auto-reset, so each Set wakes the listener once.
            _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\PelteTorApp_Show");
            // Blocks on the signal and marshals each wake-up to the UI thread, since ShowMain
            // touches the window; IsBackground lets the process end while it waits.
            new Thread(delegate ()
            {
                while (_showSignal.WaitOne())
                {
                    Dispatcher.BeginInvoke(new Action(delegate () { ShowMain(); }));
                }
            }) { IsBackground = true }.Start();

            // UI-thread exceptions are logged and marked handled so the app keeps running in the
            // tray.
            DispatcherUnhandledException += delegate (object s, DispatcherUnhandledExceptionEventArgs a)
            {
                LogError(a.Exception);
                a.Handled = true;
            };
            TaskScheduler.UnobservedTaskException += delegate (object s, UnobservedTaskExceptionEventArgs a) { LogError(a.Exception); a.SetObserved(); };

            // Order matters: settings supply the language and theme, and the language must be set
            // before the tray menu builds its localized labels.
            Settings.Load();
            Loc.I.SetLang(string.IsNullOrEmpty(Settings.Current.Lang) ? Loc.SystemLang() : Settings.Current.Lang);
            Theme.Apply();
            Autostart.Refresh();

            CreateTray();
            Win = new MainWindow();
            // "--tray", which the autostart entry passes, starts with only the tray icon and the
            // window hidden.
            if (!e.Args.Any(delegate (string a) { return a.Equals("--tray", StringComparison.OrdinalIgnoreCase); }))
            {
                ShowMain();
            }

            // "--tour <dir>" needs a following argument; a trailing "--tour" with no directory is
            // ignored.
            int t = Array.IndexOf(e.Args, "--tour");
            if (t >= 0 && t + 1 < e.Args.Length)
            {
                TourAsync(e.Args[t + 1]);
            }

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _timer.Tick += delegate (object s, EventArgs a) { Tick(); };
            _timer.Start();
            // The first sync starts at once instead of waiting for the timer.
            SyncAsync(true);
        }

        // ---------------------------------------------------------------
        // Tray
        // ---------------------------------------------------------------

        private void CreateTray()
        {
            _tray = new Forms.NotifyIcon { Text = "PelteTor", Visible = true };
            // Uses the executable's own icon, falling back to the generic application icon if
            // extraction throws.
            try { _tray.Icon = Icon.ExtractAssociatedIcon(ExePath); }
            catch { _tray.Icon = SystemIcons.Application; }
            _tray.MouseClick += delegate (object s, Forms.MouseEventArgs a)
            {
                if (a.Button == Forms.MouseButtons.Left)
                {
                    ShowMain();
                }
            };
            _tray.BalloonTipClicked += delegate (object s, EventArgs a) { ShowMain("chat"); };
            BuildTrayMenu();
            // The menu is rebuilt whenever the localization object raises PropertyChanged, so
            // labels follow a language switch.
            Loc.I.PropertyChanged += delegate (object s, PropertyChangedEventArgs a) { BuildTrayMenu(); };
        }

        /// <summary>
        /// Builds a fresh menu each time; the old one is swapped out before it is disposed, so the
        /// tray never points at a disposed menu.
        /// </summary>
        private void BuildTrayMenu()
        {
            var m = new Forms.ContextMenuStrip();
            m.Items.Add(Loc.T("tray_open"), null, delegate (object s, EventArgs a) { ShowMain(); });
            m.Items.Add(Loc.T("call_master"), null, delegate (object s, EventArgs a) { ShowMain("lead"); });
            m.Items.Add(Loc.T("tray_chat"), null, delegate (object s, EventArgs a) { ShowMain("chat"); });
            m.Items.Add(Loc.T("tray_shot"), null, delegate (object s, EventArgs a) { ShowMain("chat"); Win.TakeScreenshot(); });
            m.Items.Add(new Forms.ToolStripSeparator());
            m.Items.Add(Loc.T("tray_exit"), null, delegate (object s, EventArgs a) { ExitApp(); });
            Forms.ContextMenuStrip old = _tray.ContextMenuStrip;
            _tray.ContextMenuStrip = m;
            if (old != null) { old.Dispose(); }
        }

        public void Balloon(string title, string text)
        {
            try
            {
                // Bodies over 200 characters are cut to 200 plus an ellipsis, e.g. a 250-character
                // reply shows its first 200; errors showing the tip are swallowed.
                _tray.ShowBalloonTip(5000, title, text.Length > 200 ? text.Substring(0, 200) + "…" : text, Forms.ToolTipIcon.Info);
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // Windows
        // ---------------------------------------------------------------

        public void ShowMain(string page = null)
        {
            if (Win == null) { return; }
            if (!Win.IsVisible) { Win.Show(); }
            if (Win.WindowState == WindowState.Minimized) { Win.WindowState = WindowState.Normal; }
            Win.Activate();
            // Switching Topmost on and off brings the window to the front without leaving it
            // pinned above other windows.
            Win.Topmost = true;
            Win.Topmost = false;
            if (page != null) { Win.Go(page); }
        }

        public void ExitApp()
        {
            // Set before the tray and settings are torn down.
            Exiting = true;
            try { _tray.Visible = false; _tray.Dispose(); } catch { }
            Settings.Current.Save();
            // Releasing the mutex lets a new instance start right after this one; errors are
            // ignored because shutdown proceeds regardless.
            try { if (_mutex != null) { _mutex.ReleaseMutex(); } } catch { }
            Shutdown();
        }

        // ---------------------------------------------------------------
        // Background sync
        // ---------------------------------------------------------------

        private void Tick()
        {
            _ticks++;
            // Visible and not minimized counts as being watched, which speeds up polling.
            bool watching = Win != null && Win.IsVisible && Win.WindowState != WindowState.Minimized;
            // With five-second ticks this polls every 10 s while watched and every 30 s otherwise;
            // e.g. tick 6 polls in both modes, tick 4 only when watched.
            if (_ticks % (watching ? 2 : 6) == 0)
            {
                PollAsync();
            }
            // 180 ticks of 5 s give a full sync every 15 minutes.
            if (_ticks % 180 == 0)
            {
                SyncAsync(false);
            }
        }

        /// <summary>
        /// Refreshes contact details, the problem list and update info from the hello reply, then
        /// makes sure history is loaded and system info is current.
        /// </summary>
        private async Task SyncAsync(bool first)
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, where settings, lists
            // and events are touched.
            ApiResult r = await Api.Hello().ConfigureAwait(true);
            Online = r.Ok;
            if (r.Ok)
            {
                Settings s = Settings.Current;
                s.CPhone = Json.Str(r.Data, "phone");
                s.CWhatsapp = Json.Str(r.Data, "whatsapp");
                s.CTelegram = Json.Str(r.Data, "telegram");
                s.CSite = Json.Str(r.Data, "site");
                // Name and phone come from the server only when empty locally, so values the user
                // entered win.
                if (string.IsNullOrEmpty(s.Name)) { s.Name = Json.Str(r.Data, "name"); }
                if (string.IsNullOrEmpty(s.Phone)) { s.Phone = Json.Str(r.Data, "phoneSaved"); }
                s.Save();

                // The list is rebuilt in full, and ContactsChanged fires once, after both contacts
                // and problems are updated.
                Problems.Clear();
                foreach (Dictionary<string, object> p in Json.Arr(r.Data, "problems"))
                {
                    Problems.Add(new KeyValuePair<string, string>(Json.Str(p, "key"), Json.Str(p, "label")));
                }
                if (ContactsChanged != null) { ContactsChanged(); }

                Dictionary<string, object> latest = Json.Obj(r.Data, "latest");
                if (latest != null)
                {
                    Updater.LatestVersion = Json.Str(latest, "version");
                    Updater.LatestUrl = Json.Str(latest, "url");
                    Updater.LatestSha = Json.Str(latest, "sha256");
                    // UpdateFound fires only when the Updater reports an available version after
                    // the new values are stored.
                    if (Updater.Available && UpdateFound != null) { UpdateFound(); }
                }
            }
            // Also polls whenever history has never loaded, so a start while offline recovers on a
            // later sync.
            if (first || !_historyLoaded)
            {
                await PollAsync();
            }
            // Runs even when hello failed; the 24-hour check inside decides whether anything is
            // sent.
            await MaybeSendSysinfoAsync(false);
        }

        /// <summary>
        /// Sends collected system info at most once per 24 hours unless forced; returns true when
        /// skipped because the last send is recent.
        /// </summary>
        public async Task<bool> MaybeSendSysinfoAsync(bool force)
        {
            Settings s = Settings.Current;
            DateTime sent;
            // The stamp is stored as a round-trip "o" string in UTC; an empty or unparsable value
            // counts as never sent.
            if (!force && DateTime.TryParse(s.SysinfoSentAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out sent))
            {
                if ((DateTime.UtcNow - sent).TotalHours < 24)
                {
                    return true;
                }
            }
            // Collection runs on a worker thread so the UI stays responsive; the pairs are turned
            // into a dictionary for the request.
            ApiResult r = await Api.SendSysinfo((await Task.Run(delegate () { return SysInfo.Collect(); }))
                .ToDictionary(delegate (KeyValuePair<string, string> kv) { return kv.Key; },
                    delegate (KeyValuePair<string, string> kv) { return kv.Value; })).ConfigureAwait(true);
            if (r.Ok)
            {
                // Stamped only on success, so a failed send is retried on the next sync.
                s.SysinfoSentAt = DateTime.UtcNow.ToString("o");
                s.Save();
            }
            return r.Ok;
        }

        /// <summary>
        /// Fetches messages newer than the last known id, appends the new ones, raises
        /// MessagesAdded and then either notifies or marks replies as seen.
        /// </summary>
        public async Task PollAsync()
        {
            // A second call returns at once without waiting, so its caller may finish before the
            // poll in progress does.
            if (_polling) { return; }
            _polling = true;
            try
            {
                // Before the first successful load the cursor is 0 to fetch the whole history;
                // afterwards it is the last message's id, e.g. 57 asks only for ids after 57.
                long after = _historyLoaded ? (Messages.Count > 0 ? Messages[Messages.Count - 1].Id : 0) : 0;
                ApiResult r = await Api.Messages(after).ConfigureAwait(true);
                // Any HTTP status counts as reachable; only a failed request (status 0) marks the
                // app offline.
                Online = r.Ok || r.Status > 0;
                if (!r.Ok) { return; }
                var added = new List<ChatMsg>();
                foreach (Dictionary<string, object> m in Json.Arr(r.Data, "messages"))
                {
                    long id = Json.Num(m, "id");
                    // Ids already present are skipped, so overlapping responses never duplicate
                    // messages.
                    if (Messages.Any(delegate (ChatMsg x) { return x.Id == id; })) { continue; }
                    DateTime at;
                    // Timestamps without a zone are read as UTC and then shown in local time.
                    DateTime.TryParse(Json.Str(m, "at"), null,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out at);
                    added.Add(new ChatMsg
                    {
                        Id = id,
                        Dir = Json.Str(m, "dir"),
                        Body = Json.Str(m, "body"),
                        Image = Json.Bool(m, "image"),
                        At = at.ToLocalTime(),
                    });
                }
                // Remembers whether this is the first load; the notification rule below depends on
                // it.
                bool wasLoaded = _historyLoaded;
                // Set even when nothing was added, so an empty history still counts as loaded.
                _historyLoaded = true;
                if (added.Count == 0) { return; }

                Messages.AddRange(added);
                if (MessagesAdded != null) { MessagesAdded(added); }

                Settings s = Settings.Current;
                // A reply is an outgoing message newer than the last one the user saw.
                var replies = added.Where(delegate (ChatMsg x) { return x.Dir == "out" && x.Id > s.LastSeenOutId; }).ToList();
                if (replies.Count > 0)
                {
                    bool watching = Win != null && Win.IsChatVisible;
                    if (!watching)
                    {
                        // On a first load with no seen id, up to four unseen replies still notify
                        // but five or more stay silent; only the newest reply's text is shown.
                        if (s.Notify && (wasLoaded || s.LastSeenOutId > 0 || replies.Count < 5))
                        {
                            Balloon(Loc.T("new_msg"), replies[replies.Count - 1].Body);
                        }
                    }
                    else
                    {
                        // With the chat on screen, new replies count as read straight away.
                        MarkSeen();
                    }
                }
            }
            finally
            {
                // Cleared in finally so an exception or early return does not leave polling
                // blocked.
                _polling = false;
            }
        }

        /// <summary>
        /// Counts outgoing messages above the stored last-seen id; e.g. seen 40 with outgoing ids
        /// 38, 41 and 45 gives 2.
        /// </summary>
        public int Unread
        {
            get
            {
                long seen = Settings.Current.LastSeenOutId;
                return Messages.Count(delegate (ChatMsg x) { return x.Dir == "out" && x.Id > seen; });
            }
        }

        /// <summary>
        /// Raises the last-seen id to the highest outgoing id and never lowers it; with no outgoing
        /// messages the maximum is 0 and nothing changes.
        /// </summary>
        public void MarkSeen()
        {
            long max = Messages.Where(delegate (ChatMsg x) { return x.Dir == "out"; })
                .Select(delegate (ChatMsg x) { return x.Id; }).DefaultIfEmpty(0).Max();
            if (max > Settings.Current.LastSeenOutId)
            {
                Settings.Current.LastSeenOutId = max;
                Settings.Current.Save();
            }
        }

        public async Task<bool> SendMessageAsync(string body, string imageB64)
        {
            ApiResult r = await Api.PostMessage(body, imageB64).ConfigureAwait(true);
            // A successful send is followed by a poll so the message list picks up what the server
            // now holds.
            if (r.Ok) { await PollAsync(); }
            return r.Ok;
        }

        // ---------------------------------------------------------------
        // Diagnostics
        // ---------------------------------------------------------------

        public static void LogError(Exception ex)
        {
            // Appends timestamp, version and full exception text to error.log in the settings
            // folder; any failure while logging is swallowed so logging itself never throws.
            if (ex == null) { return; }
            try
            {
                Directory.CreateDirectory(Settings.Dir);
                File.AppendAllText(Path.Combine(Settings.Dir, "error.log"),
                    DateTime.Now.ToString("s") + " v" + Version + "\r\n" + ex + "\r\n\r\n");
            }
            catch { }
        }

        // Скриншоты каждого языка — для проверки перевода и вёрстки
        private async Task TourAsync(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                int i = 0;
                // Waits at most 60 × 250 ms = 15 s for history and problems to load before
                // capturing.
                while (i < 60 && (!_historyLoaded || Problems.Count == 0))
                {
                    await Task.Delay(250);
                    i++;
                }
                foreach (string lang in new string[] { "ru", "ka", "en" })
                {
                    Loc.I.SetLang(lang);
                    string[] pages = lang == "ru"
                        ? new string[] { "home", "lead", "chat", "pc", "remote", "settings" }
                        : new string[] { "home", "lead", "chat" };
                    foreach (string p in pages)
                    {
                        Win.Go(p);
                        // The "pc" page gets 6 s instead of 1.2 s before it is captured.
                        await Task.Delay(p == "pc" ? 6000 : 1200);
                        Win.SaveRender(Path.Combine(dir, lang + "-" + p + ".png"));
                    }
                }
                Loc.I.SetLang("ru");
                Win.Go("chat");
                Win.TakeScreenshot();
                await Task.Delay(3000);
                Win.SaveRender(Path.Combine(dir, "ru-shot-preview.png"));
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            // Exits in every case, including after an error.
            ExitApp();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try { if (_tray != null) { _tray.Dispose(); } } catch { }
            base.OnExit(e);
        }
    }

    /// <summary>
    /// Keeps a per-user Windows Run entry that launches the app with --tray at logon.
    /// </summary>
    public static class Autostart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Name = "PelteTor";

        public static bool IsEnabled()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    // Enabled means the value exists, whatever it contains; any registry error
                    // reads as disabled.
                    return k != null && k.GetValue(Name) != null;
                }
            }
            catch { return false; }
        }

        public static void Set(bool on)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (on)
                    {
                        // The path is quoted so spaces in it survive; --tray makes the app start
                        // hidden.
                        k.SetValue(Name, "\"" + App.ExePath + "\" --tray");
                    }
                    else if (k.GetValue(Name) != null)
                    {
                        k.DeleteValue(Name, false);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewrites an existing entry so it points at the current executable path; does nothing
        /// when autostart is off.
        /// </summary>
        public static void Refresh()
        {
            if (IsEnabled()) { Set(true); }
        }
    }
}
