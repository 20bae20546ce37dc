/*
 * Keeps the alert server link and turns what it sends into ringing cards, sound, a dashboard and a
 * status pulse, all run on the UI dispatcher. The hub's events are marshalled here with ui.Invoke,
 * so all the dictionaries keyed by alert id change on one thread. An alert flows from OnAlert into
 * Ring, which shows a card and may start a timed ring loop; it leaves through Answer, which hides
 * or closes the card and reports to the server. The endings timers decide whether the shared loop
 * plays and whether a staged update may launch. The constructor wires events, and Start must
 * follow it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace SirenDesktop
{
    /// <summary>
    /// The whole desktop app: a tray icon, the dashboard, and every card that is ringing.
    /// Created once and owns the one connection.
    /// </summary>
    public sealed class Tray
    {
        // The logon copy runs with no window, so the installed app has nothing to find. It waits
        // for this event instead: whoever wants the app open signals it, and the instance that is
        // sitting in the tray opens the dashboard. One app, whatever the icon says.
        public static EventWaitHandle ShowSignal;
        private readonly HubClient hub;
        /// <summary>
        /// True for the logon launch; Start then opens the dashboard only while the config is not
        /// Ready.
        /// </summary>
        private readonly bool quiet;
        private readonly Config config = Config.Load();
        /// <summary>
        /// Captured at construction, so the Tray has to be built on the UI thread whose dispatcher
        /// runs the app.
        /// </summary>
        private readonly Dispatcher ui = Dispatcher.CurrentDispatcher;

        /// <summary>
        /// The one looping ring shared by every timed card; null whenever nothing loops.
        /// </summary>
        private MediaPlayer player;
        private NotifyIcon icon;
        private HomeWindow home;
        /// <summary>
        /// Windows currently on screen. A snoozed alert is in open but not here.
        /// </summary>
        private readonly Dictionary<long, RingWindow> cards = new Dictionary<long, RingWindow>();
        /// <summary>
        /// Every alert still open, snoozed ones and test cards included; the dashboard lists it,
        /// minus tests.
        /// </summary>
        private readonly Dictionary<long, Alert> open = new Dictionary<long, Alert>();
        /// <summary>
        /// The highest RingSeq already rung for each id, so repeated deliveries can be told from
        /// real re-rings.
        /// </summary>
        private readonly Dictionary<long, int> rung = new Dictionary<long, int>();
        /// <summary>
        /// Ring-time limits for cards that ring with sound and stop on their own. Their count
        /// decides whether the loop plays and whether an update may launch.
        /// </summary>
        private readonly Dictionary<long, DispatcherTimer> endings = new Dictionary<long, DispatcherTimer>();
        private bool connected;
        /// <summary>
        /// The Url and Token joined by a newline, compared in Save to skip reconnecting when
        /// nothing changed.
        /// </summary>
        private string linked;
        /// <summary>
        /// The invisible window the global hotkeys are registered to and whose messages
        /// OnKeyMessage reads.
        /// </summary>
        private HwndSource keys;

        // The moving pulse by the clock, and the menu its click opens.
        private WidgetWindow widget;
        private WidgetMenu widgetMenu;

        // The ids the hotkeys are registered under, and what they are made of.
        private const int KeyDone = 1, KeySnooze = 2;
        /// <summary>
        /// These are the Win32 values for MOD_NOREPEAT, MOD_CONTROL, MOD_SHIFT, VK_SPACE and the Z
        /// key.
        /// </summary>
        private const uint NoRepeat = 0x4000, Ctrl = 0x0002, Shift = 0x0004, Space = 0x20, Z = 0x5A;
        /// <summary>
        /// WM_HOTKEY carries the registered id in wParam.
        /// </summary>
        private const int WmHotKey = 0x0312;
        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);

        // The volume the ears last heard, so a saved change that leaves it alone does not play.
        private int heardVolume = Config.Load().Volume;
        /// <summary>
        /// Set by the caller before Start, which then shows a balloon naming the current version.
        /// </summary>
        public bool JustUpdated;

        // Updates are checked while the app runs, not only at install. The server names the
        // newest build and hands over its file; one download runs in the background and is
        // only switched to once there is nothing to interrupt.
        private DispatcherTimer updates;
        /// <summary>
        /// Path of a downloaded build waiting to launch. It is null while none is waiting, and it
        /// is cleared when the file vanishes or the launch throws.
        /// </summary>
        private string staged;

        // Test and preview cards take ids of their own, counting down from -1.
        private long nextTest = -1;
        public Tray(bool quiet)
        {
            this.quiet = quiet;
            Say.Language = config.Language;
            Sounds.SetVolume(config.Volume);
            hub = new HubClient(config);

            // Invoke blocks the hub's thread until the handler has run on the UI thread.
            hub.Hello += ids => ui.Invoke(new Action(() => OnHello(ids)));
            hub.Received += alert => ui.Invoke(new Action(() => OnAlert(alert)));
            hub.Connected += up => ui.Invoke(new Action(() => OnConnected(up)));
            linked = config.Url + "\n" + config.Token;
        }

        public void Start()
        {
            // The icon must exist before BuildMenu, which hangs its menu on it.
            icon = new NotifyIcon
            {
                Text = "Siren",
                Visible = true,
                // The app's own icon, so the dashboard the menu opens wears it too.
                Icon = new Icon(typeof(Tray).Assembly.GetManifestResourceStream("siren.ico")),
            };
            icon.DoubleClick += (_, __) => ShowHome();
            BuildMenu();
            ListenForKeys();

            // A second launch signals this one, which opens the dashboard.
            if (ShowSignal != null)
                new Thread(() => { while (ShowSignal.WaitOne()) ui.Invoke(new Action(ShowHome)); })
                { IsBackground = true }.Start();

            // Started only after the constructor has attached every handler, so the first hello
            // and alerts are not lost.
            hub.Start();
            SyncWidget();

            // Opened by hand shows the dashboard; at logon it only appears if there is nothing to find.
            if (!quiet || !config.Ready) ShowHome();
            if (JustUpdated)
                icon.ShowBalloonTip(5000,
                    Say.Text("app"), string.Format(Say.Text("updated"), Updater.Current),
                    ToolTipIcon.Info);
            // Does nothing for a copy that is not installed, or when SIREN_HOME is set.
            StartUpdates();
        }

        // Checks for a build two minutes after start, then every six hours; once one is staged
        // it only tries to switch to it, once a minute.
        private void StartUpdates()
        {
            if (!Installer.IsInstalledCopy || Environment.GetEnvironmentVariable("SIREN_HOME") != null) return;
            // The first tick comes two minutes after start.
            updates = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
            updates.Tick += (_, __) =>
            {
                // A build is already staged, so this tick only retries the switch, and the next
                // tick comes a minute later.
                if (staged != null)
                {
                    updates.Interval = TimeSpan.FromMinutes(1);
                    ApplyUpdate();
                    return;
                }
                // The next check is six hours later, whatever this one finds.
                updates.Interval = TimeSpan.FromHours(6);
                // Read on the UI thread before the worker starts.
                string url = config.Url;
                new Thread(() =>
                {
                    try
                    {
                        var release = Updater.Check(url);
                        // Null means there is nothing newer to fetch.
                        if (release == null) return;
                        Config.Log("update found: " + release.Version);
                        string exe = Updater.Download(release);
                        // Assigned on the UI thread, then tried at once. Any exception leaves
                        // staged null, so the six-hour check simply runs again.
                        ui.Invoke(new Action(() => { staged = exe; ApplyUpdate(); }));
                    }
                    catch (Exception e) { Config.Log("update check failed: " + e.Message); }
                })
                { IsBackground = true }.Start();
            };
            updates.Start();
        }

        // Waits until nothing is ringing, so a card never vanishes under whoever is reading it.
        private void ApplyUpdate()
        {
            // Only cards with a running ending timer count here, so notification cards and silent
            // previews do not hold an update back.
            if (staged == null || endings.Count > 0) return;
            if (!System.IO.File.Exists(staged)) { staged = null; return; }
            // If Launch returns without the app ending, the timer keeps retrying every minute.
            updates.Interval = TimeSpan.FromMinutes(1);
            // A failed launch drops the build, so the next tick checks and downloads afresh.
            try { Updater.Launch(staged); }
            catch (Exception e) { Config.Log("update launch failed: " + e.Message); staged = null; }
        }
        private void ListenForKeys()
        {
            // Zero size and style 0: a window that exists only to receive messages.
            keys = new HwndSource(new HwndSourceParameters("SirenKeys")
                { Width = 0, Height = 0, WindowStyle = 0 });
            keys.AddHook(OnKeyMessage);

            // Ctrl+Shift+Space answers the newest card; Ctrl+Shift+Z snoozes the newest alarm.
            // An app that already owns either combination keeps it, and the other works.
            if (!RegisterHotKey(keys.Handle, KeyDone, NoRepeat | Ctrl | Shift, Space))
                Config.Log("hotkey Ctrl+Shift+Space is taken by another app");
            if (!RegisterHotKey(keys.Handle, KeySnooze, NoRepeat | Ctrl | Shift, Z))
                Config.Log("hotkey Ctrl+Shift+Z is taken by another app");
        }

        private void BuildMenu()
        {
            // Rebuilt on every Save, so a language or direction change reaches the menu.
            var menu = new ContextMenuStrip
            {
                RightToLeft = Say.Rtl ? RightToLeft.Yes : RightToLeft.No,
            };
            menu.Items.Add(Say.Text("open"), null, (_, __) => ShowHome());
            menu.Items.Add(Say.Text("quit"), null, (_, __) =>
            {
                // The icon is hidden before shutdown so it does not linger in the tray.
                icon.Visible = false;
                System.Windows.Application.Current.Shutdown();
            });
            icon.ContextMenuStrip = menu;
        }
        // ------------------------------------------------------------ dashboard

        private void ShowHome()
        {
            // Only one dashboard exists at a time. Its callbacks read this object's live state, so
            // Refresh always shows the current open alerts and link.
            if (home == null)
            {
                home = new HomeWindow(config,
                    () => open.Values.Where(a => !a.IsTest).OrderBy(a => a.Id).ToList(),
                    () => connected,
                    (alert, action) => Answer(alert, action),
                    Save, Test, Preview);
                // After closing, the next ShowHome builds a fresh window.
                home.Closed += (_, __) => home = null;
                home.Show();
            }
            home.Activate();
        }
        private void Save(Config changed)
        {
            // Saved before the menu and pulse are rebuilt, since both read the stored settings.
            changed.Save();
            BuildMenu();
            SyncWidget();

            // A moved slider is heard the moment it lands, however the window was put away.
            if (changed.Volume != heardVolume)
            {
                heardVolume = changed.Volume;
                Sounds.SetVolume(changed.Volume);
                // The sample sound plays only when no ring loop is running, so it never plays over
                // a ringing alarm.
                if (player == null) Sounds.Once(Sounds.File(Sounds.Pick("notify", "")));
            }

            string target = changed.Url + "\n" + changed.Token;
            // Same Url and Token while connected returns here. The same pair while disconnected
            // still forces a reconnect attempt.
            if (target == linked && connected) return;
            linked = target;
            hub.Reconnect(changed);
        }

        // The link changed, so the pulse and the dashboard do too.
        private void OnConnected(bool up) { connected = up; UpdateWidget(); home?.Refresh(); }

        // --------------------------------------------------------- alerts

        // The server names every alert still open the moment there is a link; any other one here is over.
        private void OnHello(HashSet<long> ids)
        {
            // The keys are copied with ToList because Close removes from open during the loop.
            // Test cards are never in the server's list, so a hello closes them too.
            foreach (long id in open.Keys.Where(id => !ids.Contains(id)).ToList()) Close(id);
            home?.Refresh();
        }
        private void OnAlert(Alert alert)
        {
            // Done forgets the ring count as well. Snoozed keeps the alert listed but takes its
            // card and sound away.
            if (alert.State == "done") { rung.Remove(alert.Id); Close(alert.Id); }
            else if (alert.State == "snoozed") { open[alert.Id] = alert; Hide(alert.Id); }
            else
            {
                open[alert.Id] = alert;

                // Ringing again turns back on only when the server is ringing harder than last time;
                // otherwise this is the echo of a receipt or of a return to the screen.
                bool ringAgain = !rung.TryGetValue(alert.Id, out int shown)
                                 || alert.RingSeq > shown;
                if (ringAgain)
                {
                    rung[alert.Id] = alert.RingSeq;

                    // This is the "it's ringing for you" receipt: note it the first time only, not
                    // once per duplicate echo.
                    Receipts.Send(config, alert, "received");
                    Ring(alert);
                }
                else if (cards.TryGetValue(alert.Id, out var live))
                    live.Update(alert);
            }
            home?.Refresh();
        }

        private void Ring(Alert alert)
        {
            // When the card is still up, ContentRendered will not fire again, so the shown receipt
            // is sent here when it is visible.
            if (cards.TryGetValue(alert.Id, out var existing))
            {
                existing.Update(alert);
                existing.MarkMissed(false);
                if (existing.IsVisible)
                    Receipts.Send(config, alert, "shown");
            }
            else
            {
                // No size is given: each card sizes itself to exactly what it holds, so a title is
                // never cut off and an empty card is never wider than the screen. The look here is
                // whatever the service was set to; a test card arrives already saying which to show.
                var card = new RingWindow(alert, Answer, alert.Shape ?? (widget != null ? "bubble" : config.AlertLook));
                // Arranged again once the real height is known, because before layout Arrange can
                // only guess it.
                card.Loaded += (_, __) =>
                {
                    Arrange();

                    // Only once it has a width to grow from.
                    if (card.Shape == "bubble")
                        card.PopFrom(widget?.OnRight ?? true);
                };
                card.ContentRendered += (_, __) => Receipts.Send(config, alert, "shown");
                cards[alert.Id] = card;
                card.Show();
            }
            Arrange();

            // A silent card gets no sound and no timer. It stays until answered or closed, and it
            // never blocks an update.
            if (alert.Silent) return;
            // A notification plays once and gets no timer, so it is never part of endings.
            if (alert.Style == "notify") Sounds.Once(Sounds.ForAlert(config, alert));
            else { StartEnding(alert); Sound(); }
        }

        // A bell, call or alarm stops ringing on its own at the end; the notification does not,
        // and takes care of its own fading while it sits there.
        private void StartEnding(Alert alert)
        {
            // Any earlier timer is dropped first, so a re-ring gets the full RingSeconds again,
            // for example 30 seconds from now rather than what was left.
            StopEnding(alert.Id);
            var ending = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(alert.RingSeconds),
            };
            ending.Tick += (_, __) =>
            {
                // Stopped before Answer so the timer cannot fire twice.
                StopEnding(alert.Id);

                // The alarm was left on: it snoozes itself and will be back, as long as you let it.
                // Anything else times out for you and says so.
                if (alert.Style == "alarm") Answer(alert, "snooze");
                else if (cards.TryGetValue(alert.Id, out var card)) card.MarkMissed(true);
                // Stops the loop once this was the last timed card, and leaves it playing while
                // another still rings.
                Sound();
            };
            endings[alert.Id] = ending;
            ending.Start();
        }

        private void StopEnding(long id)
        {
            if (!endings.TryGetValue(id, out var t)) return;
            t.Stop(); endings.Remove(id);
        }

        private void Sound()
        {
            // The loop is started at most once. It keeps the sound it began with, even after that
            // alert ends and others still ring.
            if (endings.Count == 0) { Sounds.Stop(player); player = null; return; }
            if (player == null)
            {
                // Takes the first timed id that is still in open; Sounds.Ring[0] is used only when
                // none is found.
                var alert = endings.Keys.Select(id => open.TryGetValue(id, out var a) ? a : null)
                    .FirstOrDefault(a => a != null);

                // Whatever service it is, its own sound plays; a test card that asked for one uses it.
                player = Sounds.Loop(alert != null ? Sounds.ForAlert(config, alert) : Sounds.File(Sounds.Ring[0]));
            }
        }

        /// <summary>Rings a made-up card, for the dashboard's test button and the previews.</summary>
        public void Test(string style, Service service)
        {
            // Built here rather than passed through OnAlert, so rung never records it and it rings
            // every time.
            var alert = new Alert
            {
                Id = nextTest--,
                Source = service?.Name ?? "Siren",
                Title = Say.Text("test_title"),
                Body = "",
                State = "ringing",
                Style = style,
                Sound = service?.Sound ?? "",
                SourceId = service?.Id ?? 0,
                RingSeq = 1, RingSeconds = 30,
                SnoozeMinutes = service?.SnoozeMinutes ?? 5,
                DoneLabel = service?.DoneLabel, SnoozeLabel = service?.SnoozeLabel,
                LinkKind = "", Link = null,
            };
            // Added to open so Sound can find this card's own sound for the loop.
            open[alert.Id] = alert;
            Ring(alert);
        }

        /// <summary>The steady preview: the card already shown, in this look, without sound.</summary>
        public void Preview(string shape)
        {
            // Any earlier test or preview card is closed first, so only the new look stays on
            // screen.
            foreach (long id in cards.Keys.Where(id => id < 0).ToList()) Close(id);
            var alert = new Alert
            {
                Id = nextTest--, Source = "Eldorado", Title = Say.Text("test_title"), Body = "",
                State = "ringing", Style = "call", Sound = "",
                RingSeq = 1, RingSeconds = 30, SnoozeMinutes = 5,
                LinkKind = "", Link = null, Shape = shape, Silent = true,
            };
            open[alert.Id] = alert;
            Ring(alert);
        }
        // --------------------------------------------------------- answering

        /// <summary>
        /// Done closes the card and Snooze hides it; either goes to the server unless the card is a test.
        /// </summary>
        private void Answer(Alert alert, string action, int? minutes = null)
        {
            // Worked out before the card goes, from the alert object itself.
            bool follow = action == "done" && alert.CanDeliver && !alert.IsTest;
            // A snoozed test is closed as well, since no server will ever bring it back.
            if (action == "done" || alert.IsTest) Close(alert.Id);
            else Hide(alert.Id);
            if (!alert.IsTest) hub.Answer(alert.Id, action, minutes);
            home?.Refresh();

            // Anything that belongs on another machine entirely, rather than the one clicked.
            if (follow)
                new DeliverWindow(null, config, alert.Id, null) { Topmost = true, ShowActivated = false }.Show();
        }

        /// <summary>
        /// Hide keeps the alert in open, while Close forgets it as well. The timer is stopped
        /// before Sound so the loop ends with the last timed card, and Arrange closes the gap.
        /// </summary>
        private void Hide(long id) { StopEnding(id); if (cards.TryGetValue(id, out var c)) { cards.Remove(id); c.Close(); } Sound(); Arrange(); }
        private void Close(long id) { open.Remove(id); Hide(id); }

        // ---------------------------------------------------- the pulse

        /// <summary>Shows the moving pulse when it is wanted and there is a server to stand for, removes it otherwise.</summary>
        private void SyncWidget()
        {
            // The pulse exists only while the widget is switched on and the config is Ready. Each
            // change is re-checked on every Save.
            if (config.Widget && config.Ready && widget == null)
            {
                widget = new WidgetWindow(config, c => c.Save());
                widget.Clicked += OpenWidgetMenu;
                widget.Moved += Arrange;
                widget.Show();
                UpdateWidget();
            }
            else if ((!config.Widget || !config.Ready) && widget != null)
            {
                // An open menu belongs to the pulse, so it is closed first.
                widgetMenu?.Close();
                widget.Close();
                widget = null;
            }
        }
        /// <summary>
        /// What the pulse should look like: on the worst card still shown with sound.
        /// A service that is down ranks above an alarm, which ranks above a call; a notification
        /// on top only marks the pulse as unread.
        /// </summary>
        private void UpdateWidget()
        {
            if (widget == null) return;
            // Silent previews never change the pulse.
            var shown = cards.Values.Select(c => c.Alert).Where(a => !a.Silent).ToList();
            if (shown.Count == 0)
            {
                // With nothing shown, the pulse reflects only the link: Asleep when connected, Lost
                // when not.
                widget.SetMood(connected ? Mood.Asleep : Mood.Lost, null);
                return;
            }
            // Rank: a card keyed down scores 3, an alarm 2, a call 1 and anything else 0. A lone
            // notification therefore gives Awake; any other winner gives Ringing.
            var worst = shown.OrderByDescending(a => a.Key == "down" ? 3
                                                   : a.Style == "alarm" ? 2
                                                   : a.Style == "call" ? 1 : 0).First();
            widget.SetMood(worst.Style == "notify" ? Mood.Awake : Mood.Ringing, RingWindow.Tone(worst));
        }

        /// <summary>What the pulse holds: one click to the dashboard, not a screen of its own.</summary>
        private void OpenWidgetMenu()
        {
            // A second click on the pulse closes the open menu instead of stacking another.
            if (widgetMenu != null) { widgetMenu.Close(); return; }
            widgetMenu = new WidgetMenu(widget, new[]
            {
                (Say.Text("widget_dashboard"), (Action)ShowHome),
                ("+  " + Say.Text("add_service"), (Action)(() => { ShowHome(); home?.AddService(); })),
                (Say.Text("widget_settings"), (Action)(() => { ShowHome(); home?.ShowTab(1); })),
                (Say.Text("widget_hide"), (Action)(() => { config.Widget = false; Save(config); home?.Refresh(); })),
            });
            widgetMenu.Closed += (_, __) => widgetMenu = null;
            widgetMenu.Show();
        }

        // -------------------------------------------------------- layout & keys

        // Bubbles stack above the pulse; island and top cards stack down the middle of the top,
        // mini cards down the right from near the top, and the rest up the right edge.
        private void Arrange()
        {
            var area = SystemParameters.WorkArea;
            // Each layout shape keeps its own running edge. Default cards grow up from the bottom,
            // while top, island and mini cards grow down.
            double y = area.Bottom, miniY = area.Top + 40, topY = area.Top, island = area.Top;
            // Bubbles start at widget.Top plus 104. With the pulse at 900, a 90-high bubble lands
            // at 914 and the next one sits above it.
            double bubble = widget != null ? widget.Top + 104 : area.Bottom;
            // Taken in id order, so test cards, whose ids are negative, take the first slots.
            foreach (var card in cards.Values.OrderBy(c => c.Alert.Id))
            {
                // Before layout the real height is 0, so a guess of 320 for a corner card or 90
                // for others stands in until Loaded arranges again.
                double h = card.ActualHeight > 0 ? card.ActualHeight : (card.Shape == "corner" ? 320 : 90);
                double x = area.Right - card.Width;
                if (card.Shape == "bubble" && widget != null)
                {
                    // On the pulse's own side, growing away from what it stands on; past the screen
                    // edge it is kept on the screen.
                    double bx = widget.OnRight ? widget.Left - card.Width + 14
                                               : widget.Left + 104 - 14;
                    // Each bubble moves the edge up by its height; the top of the work area is the
                    // lower limit.
                    bubble -= h;
                    card.SlideTo(Math.Max(area.Left, Math.Min(bx, area.Right - card.Width)),
                                 Math.Max(area.Top, bubble));
                }
                else if (card.Shape == "island") { card.SlideTo(area.Left + (area.Width - card.Width) / 2, island); island += card.Footprint; }
                else if (card.Shape == "top") { card.SlideTo(area.Left + (area.Width - card.Width) / 2, topY); topY += h; }
                else if (card.Shape == "mini") { card.SlideTo(x, miniY); miniY += h; }
                else { y -= h; card.SlideTo(area.Right - card.Width, Math.Max(area.Top, y)); }
            }
            // Arrange runs after every card change, so the pulse is refreshed here.
            UpdateWidget();
        }

        private IntPtr OnKeyMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (message == WmHotKey)
            {
                int key = wParam.ToInt32();

                // Done goes to the newest card; snooze only to the newest alarm.
                var card = cards.Values.Where(c =>
                    key == KeyDone || c.Alert.Style == "alarm")
                    .OrderByDescending(c => c.Alert.Id).FirstOrDefault();
                card?.Press(key == KeyDone ? "done" : "snooze", Answer);
                // Marked handled so the hotkey message goes no further.
                handled = true;
            }
            return IntPtr.Zero;
        }
    }
}
