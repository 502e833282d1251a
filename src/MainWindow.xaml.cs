/*
 * Code-behind for the borderless main window, which switches between six pages (home, lead form,
 * chat, computer info, remote help, settings). Go makes one page visible, keeps the sidebar nav in
 * sync and runs that page's setup. The constructor subscribes to App events (contacts changed,
 * messages added, update found) and to language changes, and each handler rebuilds its part of the
 * UI from the shared App and Settings state. Chat bubbles, problem chips and info rows are built
 * in code, so they are regenerated when the data or the language changes. Network actions disable
 * their button for the whole call and re-enable it in finally. Closing only hides the window to
 * the tray unless App.Exiting is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PelteTor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shorthand for the shared App instance, read again on every access.
        /// </summary>
        private static App A => App.Me;
        /// <summary>
        /// Reads Settings.Current on every access, so each use sees whatever object is current at
        /// that moment.
        /// </summary>
        private Settings S => Settings.Current;
        /// <summary>
        /// True only while the constructor pre-checks a language radio button, so Lang_Checked
        /// ignores that Checked event instead of saving the language and reloading the problem
        /// list.
        /// </summary>
        private bool _initLang;
        /// <summary>
        /// Current page key, one of the six strings Go handles. IsChatVisible and OnMessagesAdded
        /// test it against "chat".
        /// </summary>
        private string _page = "home";
        /// <summary>
        /// JPEG bytes of the last capture, held from TakeScreenshot until ShotSend_Click succeeds
        /// or ShotCancel_Click runs. Null means no preview is pending.
        /// </summary>
        private byte[] _shot;
        /// <summary>
        /// Collected system info as pairs of key and raw value. Labels are looked up only when the
        /// rows are displayed, so a language switch can re-render them without collecting again.
        /// </summary>
        private List<KeyValuePair<string, string>> _pcData = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Set at the start of LoadPc so later visits to the page reuse the data. It is reset to
        /// false on failure so that the next visit retries.
        /// </summary>
        private bool _pcLoaded;
        /// <summary>
        /// Each ShowToast restarts this timer, so the toast hides 2.6 s after the most recent
        /// message.
        /// </summary>
        private readonly DispatcherTimer _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.6) };
        /// <summary>
        /// Key of the selected problem chip. Empty means nothing is selected, and LeadSend_Click
        /// then sends "other".
        /// </summary>
        private string _problem = "";

        public MainWindow()
        {
            InitializeComponent();
            // The tick stops the timer itself, so it fires once per ShowToast.
            _toastTimer.Tick += (s, e) => { _toastTimer.Stop(); Toast.Visibility = Visibility.Collapsed; };

            // Скруглённые углы окна и, при тёмной теме, тёмный заголовок DWM.
            SourceInitialized += (s, e) =>
            {
                // Any exception from the interop call is swallowed, so window creation continues
                // with default corners and title bar.
                try
                {
                    // The HWND exists only from SourceInitialized onwards, which is why these
                    // attributes are set in this handler and not earlier in the constructor.
                    var h = new WindowInteropHelper(this).Handle;
                    int round = 2; DwmSetWindowAttribute(h, 33, ref round, 4); // скруглённые углы
                    if (Theme.IsDark()) { int on = 1; DwmSetWindowAttribute(h, 20, ref on, 4); }
                }
                catch { }
            };

            // Развёрнутое окно без системной рамки выходит за края монитора —
            // компенсируем отступом.
            StateChanged += (s, e) =>
            {
                Root.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
                // The caption button switches between two glyphs, and its tooltip between
                // "restore" and "maximize", to match the new state.
                MaxBtn.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
                MaxBtn.ToolTip = Loc.T(WindowState == WindowState.Maximized ? "restore" : "maximize");
            };

            // Because IsChatVisible requires IsActive, messages that arrive while the window is
            // inactive are marked seen only when the window is activated again.
            Activated += (s, e) => { if (IsChatVisible) SeenChat(); };

            // Each App event handler refreshes its part of the UI from App state rather than from
            // arguments kept by the window.
            A.ContactsChanged += ApplyContacts;
            A.MessagesAdded += OnMessagesAdded;
            A.UpdateFound += ShowUpdateBar;
            // Only the "Lang" property triggers a full relabel through ApplyLanguage.
            Loc.I.PropertyChanged += (s, e) => { if (e.PropertyName == "Lang") ApplyLanguage(); };

            // Checks the ka, ru or en button; any other language value falls back to English. The
            // guard stops this from causing a save and reload.
            _initLang = true;
            (Loc.I.Lang == "ka" ? LangKa : Loc.I.Lang == "ru" ? LangRu : LangEn).IsChecked = true;
            _initLang = false;

            // The settings controls start from the real autostart state and the saved preferences.
            // The lead form is pre-filled with the name and phone stored by the last successful
            // lead.
            AutoStart.IsChecked = Autostart.IsEnabled();
            Notify.IsChecked = S.Notify;
            LeadName.Text = S.Name;
            LeadPhone.Text = S.Phone;
            // Contacts are applied first, then all localized text (which also builds the chips and
            // the chat list), and the update bar is shown if a newer version is already known.
            ApplyContacts();
            ApplyLanguage();
            RenderAllMessages();
            if (Updater.Available) ShowUpdateBar();
        }

        // ---------------------------------------------------------------------
        // Страницы
        // ---------------------------------------------------------------------
        public bool IsChatVisible =>
            IsVisible && IsActive && WindowState != WindowState.Minimized && _page == "chat";

        /// <summary>
        /// Collapses every page except the one named. The nav chain maps "lead" and any unknown key
        /// to NavHome, so opening the lead form checks the Home button. An unknown key collapses
        /// all pages.
        /// </summary>
        public void Go(string page)
        {
            _page = page;
            PageHome.Visibility = page == "home" ? Visibility.Visible : Visibility.Collapsed;
            PageLead.Visibility = page == "lead" ? Visibility.Visible : Visibility.Collapsed;
            PageChat.Visibility = page == "chat" ? Visibility.Visible : Visibility.Collapsed;
            PagePc.Visibility = page == "pc" ? Visibility.Visible : Visibility.Collapsed;
            PageRemote.Visibility = page == "remote" ? Visibility.Visible : Visibility.Collapsed;
            PageSettings.Visibility = page == "settings" ? Visibility.Visible : Visibility.Collapsed;

            var nav = page == "chat" ? NavChat : page == "pc" ? NavPc : page == "remote" ? NavRemote : page == "settings" ? NavSettings : NavHome;
            // IsChecked is assigned only when it differs, which keeps the sidebar in sync when a
            // page is opened from a non-nav button such as GoChat_Click.
            if (!nav.IsChecked.GetValueOrDefault()) nav.IsChecked = true;

            UIElement shown = page == "home" ? PageHome : page == "lead" ? PageLead : page == "chat" ? PageChat : page == "pc" ? PagePc : page == "remote" ? PageRemote : PageSettings;
            // The fade starts again from opacity 0 on every call, including revisits.
            shown.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));

            if (page == "chat")
            {
                SeenChat();
                ScrollChatToEnd();
                // Focus is deferred to Input priority so it runs after the page has become
                // visible; a collapsed element cannot take focus.
                Dispatcher.BeginInvoke(new Action(() => ChatInput.Focus()), DispatcherPriority.Input);
            }
            // Info is collected only the first time; later visits reuse _pcData unless collection
            // failed.
            if (page == "pc" && !_pcLoaded) LoadPc();
            // Opening the lead page always resets it to the form, hiding the success panel and any
            // old error. The chips are rebuilt so the current problem list and selection are
            // shown.
            if (page == "lead")
            {
                LeadForm.Visibility = Visibility.Visible;
                LeadDone.Visibility = Visibility.Collapsed;
                LeadError.Visibility = Visibility.Collapsed;
                BuildProblems();
            }
        }

        private void Nav_Click(object sender, RoutedEventArgs e)
        {
            // The nav element's Tag holds the page key; the cast throws if Tag is not a string.
            var page = (string)((FrameworkElement)sender).Tag;
            // Clicking the nav button of the current page does nothing, so the fade and page setup
            // do not run again.
            if (_page != page) Go(page);
        }

        private void GoHome_Click(object s, RoutedEventArgs e) => Go("home");
        private void GoChat_Click(object s, RoutedEventArgs e) => Go("chat");
        private void GoPc_Click(object s, RoutedEventArgs e) => Go("pc");
        private void GoRemote_Click(object s, RoutedEventArgs e) => Go("remote");
        private void CallMaster_Click(object s, RoutedEventArgs e) => Go("lead");
        private void Min_Click(object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void Max_Click(object s, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        private void Close_Click(object s, RoutedEventArgs e) => Close();

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Only when App.Exiting is set does the close go ahead. Otherwise it is cancelled, and
            // on the first hide a one-time tray balloon is shown and the flag is saved so the
            // balloon never appears again.
            if (!A.Exiting)
            {
                e.Cancel = true; // крестик прячет окно в трей
                Hide();
                if (!S.TrayHintShown)
                {
                    S.TrayHintShown = true;
                    S.Save();
                    A.Balloon("PelteTor", Loc.T("tray_bg"));
                }
            }
            // base.OnClosing still runs when Cancel is set, so Closing subscribers see the
            // cancellation.
            base.OnClosing(e);
        }

        private void ShowToast(string text)
        {
            // Replaces any toast already showing, fades it in and restarts the hide timer, so
            // repeated calls keep it visible until 2.6 s after the last one.
            ToastText.Text = text;
            Toast.Visibility = Visibility.Visible;
            Toast.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)));
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        // ---------------------------------------------------------------------
        // Диагностика: снимок содержимого окна в png
        // ---------------------------------------------------------------------
        public void SaveRender(string path)
        {
            // Forces a layout pass so ActualWidth and ActualHeight are up to date before
            // rendering.
            UpdateLayout();
            var root = (FrameworkElement)Content;
            // Each size is clamped to at least 1 pixel, because RenderTargetBitmap rejects zero
            // dimensions, which an unmeasured root would give. At 96 DPI one pixel equals one
            // device-independent unit, so the image has the window's logical size.
            var rtb = new RenderTargetBitmap(Math.Max(1, (int)root.ActualWidth), Math.Max(1, (int)root.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            rtb.Render(root);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            // File.Create overwrites any existing file at path.
            using (var fs = File.Create(path)) enc.Save(fs);
        }

        // ===== Язык ==========================================================
        private void ApplyLanguage()
        {
            // Re-applies every string that is set in code rather than bound in XAML: version,
            // maximize tooltip, the three remote-help steps, computer-info labels, update bar,
            // problem chips and all chat bubbles, because Bubble writes localized "you" and
            // "master" text into each bubble.
            AboutVersion.Text = Loc.F("version", App.Version);
            MaxBtn.ToolTip = Loc.T(WindowState == WindowState.Maximized ? "restore" : "maximize");
            // A new array is assigned each time, so the ItemsControl regenerates its rows in the
            // new language.
            RemoteSteps.ItemsSource = new[]
            {
                new InfoRow { Icon = "1", Label = Loc.T("rs1_t"), Value = Loc.T("rs1_d") },
                new InfoRow { Icon = "2", Label = Loc.T("rs2_t"), Value = Loc.T("rs2_d") },
                new InfoRow { Icon = "3", Label = Loc.T("rs3_t"), Value = Loc.T("rs3_d") },
            };
            // Если данные о компьютере уже собраны, перерисовываем их с новыми подписями.
            if (_pcData.Count > 0) ShowPcRows();
            if (Updater.Available) ShowUpdateBar();
            BuildProblems();
            RenderAllMessages();
        }

        // ===== Контакты ======================================================
        private void ApplyContacts()
        {
            // Null and empty phone both become "", which hides the sidebar number and shows the
            // localized placeholder on the home phone button instead.
            string phone = string.IsNullOrEmpty(S.CPhone) ? "" : S.CPhone;
            NavPhone.Text = phone;
            NavPhone.Visibility = phone == "" ? Visibility.Collapsed : Visibility.Visible;
            PhoneText.Text = phone == "" ? Loc.T("f_phone") : phone;
            // The messenger buttons are hidden when their handle is empty, so Wa_Click and
            // Tg_Click only run with a configured handle.
            WaBtn.Visibility = string.IsNullOrEmpty(S.CWhatsapp) ? Visibility.Collapsed : Visibility.Visible;
            TgBtn.Visibility = string.IsNullOrEmpty(S.CTelegram) ? Visibility.Collapsed : Visibility.Visible;
            // Chips are rebuilt now only if the lead page is open; otherwise Go rebuilds them on
            // the next visit.
            if (_page == "lead") BuildProblems();
        }

        private static void Open(string url)
        {
            // The shell opens the URL with the default handler. UseShellExecute must be true for a
            // URL wherever its default is false, as on .NET Core. Any failure, such as no
            // registered handler, is ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// With no site contact configured, this falls back to the server root with a trailing
        /// slash. Privacy_Click trims trailing slashes before appending, so for server S both forms
        /// give "S/privacy/".
        /// </summary>
        private string SiteUrl => string.IsNullOrEmpty(S.CSite) ? S.Server + "/" : S.CSite;

        private void Phone_Click(object s, RoutedEventArgs e)
        {
            // The phone button copies the number instead of dialing it. Clipboard errors are
            // ignored.
            if (string.IsNullOrEmpty(S.CPhone)) return;
            try { Clipboard.SetText(S.CPhone); } catch { }
            ShowToast(Loc.T("copied") + " " + S.CPhone);
        }
        /// <summary>
        /// Each configured messenger handle is appended to a public chat-link prefix and opened
        /// through Open.
        /// </summary>
        private void Wa_Click(object s, RoutedEventArgs e) => Open("https://wa.me/" + S.CWhatsapp);
        private void Tg_Click(object s, RoutedEventArgs e) => Open("https://t.me/" + S.CTelegram);
        private void Site_Click(object s, RoutedEventArgs e) => Open(SiteUrl);
        private void Privacy_Click(object s, RoutedEventArgs e) => Open(SiteUrl.TrimEnd('/') + "/privacy/");

        // ===== Заявка ========================================================
        private void BuildProblems()
        {
            // Rebuilds the chip row from App.Problems. When that list is empty, a single localized
            // "other" chip is shown. A chip starts checked when its key equals _problem, so the
            // selection survives rebuilds caused by language or contact changes.
            ProblemChips.Children.Clear();
            var list = A.Problems.Count > 0
                ? A.Problems
                : new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("other", Loc.T("prob_other")) };
            foreach (var p in list)
            {
                var rb = new RadioButton
                {
                    Content = p.Value,
                    Tag = p.Key,
                    GroupName = "problem",
                    Style = (Style)FindResource("Chip"),
                    IsChecked = p.Key == _problem,
                };
                // Checking a chip stores its key. A radio in the shared group is unchecked only
                // when another one is checked, which then replaces the value.
                rb.Checked += (s, e) => _problem = (string)((RadioButton)s).Tag;
                ProblemChips.Children.Add(rb);
            }
        }

        private async void LeadSend_Click(object sender, RoutedEventArgs e)
        {
            string name = LeadName.Text.Trim(), phone = LeadPhone.Text.Trim();
            string err = null;
            // The name must have at least two characters after trimming. The phone must be 6–24
            // characters of digits, spaces, "+", parentheses and hyphens, and must also contain at
            // least six digits. For example, "(+) -- --" passes the first test but fails the
            // second, while "+995 555 12 34" passes both.
            if (name.Length < 2) err = Loc.T("err_name");
            else if (!Regex.IsMatch(phone, @"^[+\d\s()-]{6,24}$") || Regex.Replace(phone, @"\D", "").Length < 6)
                err = Loc.T("err_phone");

            // On a validation error nothing is sent and the button stays enabled.
            if (err != null)
            {
                LeadError.Text = err;
                LeadError.Visibility = Visibility.Visible;
                return;
            }
            LeadError.Visibility = Visibility.Collapsed;
            // The button stays disabled for the whole send and is re-enabled in finally, whether
            // the request succeeds, fails or throws.
            LeadSend.IsEnabled = false;

            try
            {
                // When the attach box is checked, system info is sent before the lead. The same
                // flag is also passed to the lead itself.
                if (LeadAttach.IsChecked.GetValueOrDefault()) await A.MaybeSendSysinfoAsync(false);
                // If no chip is selected, the lead is sent with the key "other".
                var r = await Api.Lead(name, phone, string.IsNullOrEmpty(_problem) ? "other" : _problem,
                                       LeadMsg.Text.Trim(), LeadAttach.IsChecked.GetValueOrDefault());
                // Name and phone are saved only on success, for pre-filling the next form; the
                // message and chip are reset, the form is swapped for the done panel, and a poll
                // is started without being awaited.
                if (r.Ok)
                {
                    S.Name = name;
                    S.Phone = phone;
                    S.Save();
                    LeadMsg.Text = "";
                    _problem = "";
                    LeadForm.Visibility = Visibility.Collapsed;
                    LeadDone.Visibility = Visibility.Visible;
                    LeadDone.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250)));
                    A.PollAsync();
                }
                else
                {
                    // Status 429 shows the rate-limit text and 422 the phone error. Any other
                    // failure shows the network error, followed by the support phone when one is
                    // configured.
                    LeadError.Text = r.Status == 429 ? Loc.T("err_rate")
                        : r.Status == 422 ? Loc.T("err_phone")
                        : Loc.T("err_net") + (string.IsNullOrEmpty(S.CPhone) ? "" : " " + S.CPhone);
                    LeadError.Visibility = Visibility.Visible;
                }
            }
            finally { LeadSend.IsEnabled = true; }
        }

        // ===== Чат ===========================================================
        private void RenderAllMessages()
        {
            // Rebuilds the whole chat list from App.Messages. It is used at start-up and on
            // language change, because each bubble's meta text is localized when the bubble is
            // created.
            ChatList.Children.Clear();
            foreach (var m in A.Messages) ChatList.Children.Add(Bubble(m));
            ChatEmpty.Visibility = A.Messages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateBadge();
        }

        private void OnMessagesAdded(List<ChatMsg> added)
        {
            // Appends one bubble per added message without a rebuild, so the list stays in order
            // only if "added" follows the messages already shown.
            foreach (var m in added) ChatList.Children.Add(Bubble(m));
            ChatEmpty.Visibility = A.Messages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Marking seen requires the window to be visible, active and not minimized. The scroll
            // below only requires the chat page to be selected.
            if (IsChatVisible)
            {
                // чат открыт — ответы мастера сразу видны, бейдж не нужен
                SeenChat();
            }
            // When the chat was visible, SeenChat has already marked the messages seen, so the
            // badge reflects that.
            UpdateBadge();
            if (_page == "chat") ScrollChatToEnd();
        }

        /// <summary>
        /// A TextBox template that keeps only the content host. It is parsed lazily once and shared
        /// by all bubbles, so message text is selectable but has no default border, background or
        /// focus visuals.
        /// </summary>
        private static ControlTemplate _bare;
        private static ControlTemplate BareTextBox => _bare ?? (_bare = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='TextBox'><ScrollViewer x:Name='PART_ContentHost'/></ControlTemplate>"));

        private UIElement Bubble(ChatMsg m)
        {
            // Messages with Dir "in" are drawn as the user's own: right-aligned, accent gradient,
            // white text, labelled "you". Any other Dir is shown as the master's.
            bool mine = m.Dir == "in";
            var panel = new StackPanel { HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left };
            // A 60-unit margin on the side away from the sender, plus MaxWidth 560, keeps bubbles
            // from spanning the full chat width.
            panel.Margin = new Thickness(mine ? 60 : 0, 4, mine ? 0 : 60, 4);
            panel.MaxWidth = 560;

            // The bottom corner on the sender's side gets radius 4 to form a tail. Only the
            // master's bubbles get a 1-unit border.
            var border = new Border
            {
                CornerRadius = mine ? new CornerRadius(14, 14, 4, 14) : new CornerRadius(14, 14, 14, 4),
                Padding = new Thickness(14, 9, 14, 9),
                Background = mine ? (Brush)FindResource("AccentGrad") : (Brush)FindResource("BubbleIn"),
                BorderBrush = (Brush)FindResource("Line"),
                BorderThickness = new Thickness(mine ? 0 : 1),
            };
            // A null body counts as empty. Image messages show a localized placeholder line above
            // any caption, not the image itself.
            string text = (m.Body ?? "").Trim();
            if (m.Image) text = Loc.T("shot_img") + (text.Length > 0 ? "\n" + text : "");
            // A read-only TextBox is used instead of a TextBlock so the user can select and copy
            // message text.
            var tb = new TextBox
            {
                Text = text,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Padding = new Thickness(0),
                Foreground = mine ? Brushes.White : (Brush)FindResource("Text"),
                FontSize = 14,
                Template = BareTextBox,
            };
            border.Child = tb;
            panel.Children.Add(border);

            // мета-строка под пузырём: кто написал и когда
            var meta = new TextBlock
            {
                Text = (mine ? Loc.T("you") : Loc.T("master")) + " · " +
                       (m.At.Date == DateTime.Today ? m.At.ToString("HH:mm") : m.At.ToString("dd.MM HH:mm")),
                FontSize = 11,
                Foreground = (Brush)FindResource("Text3"),
                Margin = new Thickness(6, 3, 6, 0),
                HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            };
            // The meta line shows only hours and minutes for messages from today's local date.
            // Older messages get a day.month prefix in front of the time.
            panel.Children.Add(meta);
            return panel;
        }

        /// <summary>
        /// The scroll is queued at Background priority so it runs after newly added bubbles have
        /// been measured. Scrolling at once would stop short of them.
        /// </summary>
        private void ScrollChatToEnd() =>
            Dispatcher.BeginInvoke(new Action(() => ChatScroll.ScrollToEnd()), DispatcherPriority.Background);

        private void SeenChat()
        {
            // Tells App the messages are seen, then refreshes the badge from App.Unread.
            A.MarkSeen();
            UpdateBadge();
        }

        private void UpdateBadge()
        {
            int n = A.Unread;
            ChatBadge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Counts above nine show "9+". The text is set even when the badge is hidden at zero.
            ChatBadgeText.Text = n > 9 ? "9+" : n.ToString();
        }

        private void ChatInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                e.Handled = true; // Enter отправляет, Shift+Enter — перенос строки
                // Sends through the click handler, whose IsEnabled check stops repeated Enter
                // presses from sending twice while a send is running.
                ChatSend_Click(sender, e);
            }
        }

        private async void ChatSend_Click(object sender, RoutedEventArgs e)
        {
            string text = ChatInput.Text.Trim();
            // Empty input, or a send that is still running (button disabled), is ignored.
            if (text.Length == 0 || !ChatSend.IsEnabled) return;
            ChatSend.IsEnabled = false;
            try
            {
                // A null second argument means no image. The input is cleared only on success, so
                // a failed message can be sent again.
                if (await A.SendMessageAsync(text, null))
                {
                    ChatInput.Text = "";
                    ScrollChatToEnd();
                }
                else ShowToast(Loc.T("msg_failed"));
            }
            finally { ChatSend.IsEnabled = true; ChatInput.Focus(); }
        }

        // ----- Скриншот: окно прячется, чтобы не попасть на снимок ------------
        private void Screenshot_Click(object sender, RoutedEventArgs e) => TakeScreenshot();

        public async void TakeScreenshot()
        {
            // The window is hidden and then given 450 ms to leave the screen, so it is not in the
            // capture.
            if (IsVisible && WindowState != WindowState.Minimized) Hide();
            await Task.Delay(450);
            byte[] jpg = null;
            // Capture runs on a worker thread. Any exception becomes a null result and leads to a
            // failure toast below.
            try { jpg = await Task.Run(() => Screenshot.CaptureJpeg()); }
            catch { }
            // The window is shown again on the chat page whether or not capture succeeded.
            A.ShowMain("chat");
            if (jpg == null) { ShowToast(Loc.T("msg_failed")); return; }
            _shot = jpg;

            var bmp = new BitmapImage();
            using (var ms = new MemoryStream(jpg))
            {
                bmp.BeginInit();
                // OnLoad decodes the whole stream during EndInit, which is what allows the
                // MemoryStream to be disposed straight afterwards. Freeze makes the bitmap
                // immutable.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                bmp.Freeze();
            }
            ShotImage.Source = bmp;
            ShotPreview.Visibility = Visibility.Visible;
        }

        private async void ShotSend_Click(object sender, RoutedEventArgs e)
        {
            if (_shot == null) return;
            var btn = (Button)sender;
            btn.IsEnabled = false;
            try
            {
                // The chat box text is sent as the caption, with the JPEG as base64. The preview,
                // caption and bytes are cleared only when the send succeeds.
                if (await A.SendMessageAsync(ChatInput.Text.Trim(), Convert.ToBase64String(_shot)))
                {
                    ChatInput.Text = "";
                    ShotPreview.Visibility = Visibility.Collapsed;
                    _shot = null;
                    ShowToast(Loc.T("shot_sent"));
                    ScrollChatToEnd();
                }
                else ShowToast(Loc.T("msg_failed"));
            }
            finally { btn.IsEnabled = true; }
        }

        private void ShotCancel_Click(object sender, RoutedEventArgs e)
        {
            // Discards the pending capture without sending it.
            ShotPreview.Visibility = Visibility.Collapsed;
            _shot = null;
        }

        // ===== Мой компьютер =================================================
        private async void LoadPc()
        {
            // The flag is set before awaiting, so a second visit during collection does not start
            // another run. On an exception the error is logged, the data cleared and the flag
            // reset, so the status shows the error and the next visit retries. Otherwise the
            // status is cleared.
            _pcLoaded = true;
            PcStatus.Text = Loc.T("pc_loading");
            try { _pcData = await Task.Run(() => SysInfo.Collect()); }
            catch (Exception ex) { App.LogError(ex); _pcData = new List<KeyValuePair<string, string>>(); _pcLoaded = false; }
            PcStatus.Text = _pcLoaded ? "" : Loc.T("pc_error");
            ShowPcRows();
        }

        /// <summary>
        /// Each label is "si_" plus the key, so every collected key needs a matching localization
        /// entry. Keys with no icon entry get a default glyph.
        /// </summary>
        private void ShowPcRows() =>
            PcList.ItemsSource = _pcData.Select(kv => new InfoRow
            {
                Key = kv.Key,
                Label = Loc.T("si_" + kv.Key),
                Value = kv.Value,
                Icon = SysInfo.Icons.TryGetValue(kv.Key, out var icon) ? icon : "\uE946",
            }).ToList();

        /// <summary>
        /// Refresh always collects again, whatever _pcLoaded says.
        /// </summary>
        private void PcRefresh_Click(object s, RoutedEventArgs e) => LoadPc();
        private void PcCopy_Click(object s, RoutedEventArgs e)
        {
            var sb = new StringBuilder();
            // Copies the data as "Label: value" lines in the current language. The status changes
            // only if setting the clipboard succeeds.
            foreach (var kv in _pcData) sb.Append(Loc.T("si_" + kv.Key)).Append(": ").AppendLine(kv.Value);
            try { Clipboard.SetText(sb.ToString()); PcStatus.Text = Loc.T("pc_copied"); } catch { }
        }

        private async void PcSend_Click(object sender, RoutedEventArgs e)
        {
            PcSend.IsEnabled = false;
            try
            {
                // force: true requests a send regardless of earlier ones. A chat note is posted
                // only after that succeeds, and the status reflects the system-info result.
                bool ok = await A.MaybeSendSysinfoAsync(force: true);
                if (ok) await A.SendMessageAsync("🖥 Клиент отправил данные о компьютере (см. карточку справа).", null);
                PcStatus.Text = ok ? Loc.T("pc_sent") : Loc.T("err_net");
            }
            finally { PcSend.IsEnabled = true; }
        }

        // ===== Удалённое подключение ========================================
        private async void RemoteStart_Click(object sender, RoutedEventArgs e)
        {
            RemoteStart.IsEnabled = false;
            try
            {
                // Looks for an installed remote-help program first and downloads it only if none
                // is found.
                string exe = RemoteHelp.Find();
                if (exe == null)
                {
                    RemoteProgress.Visibility = Visibility.Visible;
                    RemoteProgress.Value = 0;
                    RemoteStatus.Text = Loc.F("remote_downloading", 0);
                    // Progress<T> captures the UI synchronization context when it is created here,
                    // so the callback updates the bar and status on the UI thread.
                    var prog = new Progress<int>(p => { RemoteProgress.Value = p; RemoteStatus.Text = Loc.F("remote_downloading", p); });
                    try { exe = await RemoteHelp.Download(prog); }
                    catch { exe = null; }
                    RemoteProgress.Visibility = Visibility.Collapsed;
                }
                // If no executable is available, or any step throws, the status shows failure and
                // the vendor's download page opens instead.
                if (exe == null)
                {
                    RemoteStatus.Text = Loc.T("remote_failed");
                    Open("https://rustdesk.com/download");
                    return;
                }
                RemoteHelp.Start(exe);
                RemoteStatus.Text = Loc.T("remote_running");
            }
            catch
            {
                RemoteStatus.Text = Loc.T("remote_failed");
                Open("https://rustdesk.com/download");
            }
            finally { RemoteStart.IsEnabled = true; }
        }

        private async void RemoteNotify_Click(object sender, RoutedEventArgs e)
        {
            RemoteNotify.IsEnabled = false;
            try
            {
                // Posts a fixed chat note telling the master that remote help is running; the
                // status shows whether the post succeeded.
                bool ok = await A.SendMessageAsync("🖥 Клиент запустил удалённую помощь (RustDesk) и ждёт подключения. Попросите у него ID и пароль или посмотрите их в чате.", null);
                RemoteStatus.Text = ok ? Loc.T("remote_notified") : Loc.T("err_net");
            }
            finally { RemoteNotify.IsEnabled = true; }
        }

        // ===== Настройки =====================================================
        private void Lang_Checked(object sender, RoutedEventArgs e)
        {
            if (_initLang) return;
            var tag = (string)((FrameworkElement)sender).Tag;
            // Checking the language that is already active does nothing.
            if (tag == Loc.I.Lang) return;
            S.Lang = tag;
            S.Save();
            Loc.I.SetLang(tag);
            // список проблем приходит на языке запроса — подтягиваем заново
            _ = Api.Hello().ContinueWith(t =>
            {
                // The continuation runs on a pool thread, so the problem list is replaced through
                // the Dispatcher. A failed hello keeps the old list.
                if (!t.Result.Ok) return;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The list is refilled in place and the chips rebuilt. _problem is kept, so
                    // the old choice stays checked if its key still exists.
                    A.Problems.Clear();
                    foreach (var m in Json.Arr(t.Result.Data, "problems"))
                        A.Problems.Add(new KeyValuePair<string, string>(Json.Str(m, "key"), Json.Str(m, "label")));
                    BuildProblems();
                }));
            });
        }

        /// <summary>
        /// Autostart is applied at once from the checkbox. The notify preference is stored and
        /// saved at once.
        /// </summary>
        private void AutoStart_Click(object sender, RoutedEventArgs e) => Autostart.Set(AutoStart.IsChecked.GetValueOrDefault());
        private void Notify_Click(object sender, RoutedEventArgs e) { S.Notify = Notify.IsChecked.GetValueOrDefault(); S.Save(); }

        // ----- Обновление --------------------------------------------------
        private void ShowUpdateBar()
        {
            // The bar text is built from a localized format that includes the latest known
            // version.
            UpdateText.Text = Loc.F("update_avail", Updater.LatestVersion);
            UpdateBar.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Blocks re-entry into Update_Click, including the automatic call from CheckUpdate_Click,
        /// until a download fails.
        /// </summary>
        private bool _updating;

        private async void Update_Click(object sender, RoutedEventArgs e)
        {
            if (_updating) return;
            _updating = true;
            var btn = (Button)sender;
            btn.IsEnabled = false;
            UpdateText.Text = Loc.T("updating");
            UpdStatus.Text = Loc.T("updating");
            // On success the app exits through ExitApp. On failure both status texts show the
            // error, and the buttons and the guard are reset so the user can retry.
            if (await Updater.DownloadAndRun()) A.ExitApp();
            else { UpdateText.Text = Loc.T("upd_error"); UpdStatus.Text = Loc.T("upd_error"); btn.IsEnabled = CheckUpd.IsEnabled = true; _updating = false; }
        }

        private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            CheckUpd.IsEnabled = false;
            UpdStatus.Text = "…";
            try
            {
                // Fetches server info. If it contains a "latest" object, the version, URL and
                // SHA-256 are stored on Updater, and Updater.Available then decides the outcome.
                var r = await Api.Hello();
                if (!r.Ok) { UpdStatus.Text = Loc.T("err_net"); return; }
                var latest = Json.Obj(r.Data, "latest");
                if (latest != null)
                {
                    Updater.LatestVersion = Json.Str(latest, "version");
                    Updater.LatestUrl = Json.Str(latest, "url");
                    Updater.LatestSha = Json.Str(latest, "sha256");
                }
                // Starts installing at once by passing this button as sender, so Update_Click
                // disables the check button itself. _updating is set before its first await, so
                // the finally keeps this button disabled while the download runs.
                if (Updater.Available) { ShowUpdateBar(); UpdStatus.Text = Loc.F("update_avail", Updater.LatestVersion); Update_Click(sender, e); }
                else UpdStatus.Text = Loc.T("upd_latest");
            }
            finally { CheckUpd.IsEnabled = !_updating; }
        }

        // DwmSetWindowAttribute для скруглённых углов и тёмного заголовка
        [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    }
}
