/*
 * Builds the app's main window in code and redraws it from private fields after every change.
 * Refresh clears one StackPanel and picks, in this order, the sign-in page, the service editor,
 * the template picker, the settings tab or the home list. Button handlers only change fields and
 * call Refresh. Every hub request runs on a background thread and returns through
 * Dispatcher.Invoke to update fields and redraw. The editor works on a copy of a service made by
 * Open, so edits stay local until Save sends them and reopens the hub's answer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Path = System.Windows.Shapes.Path;

namespace SirenDesktop
{
	/// The one screen: the alerts in front of you and your services.
	public sealed class HomeWindow : Window
	{
		/// <summary>
		/// The single panel that every render clears and refills; the ScrollViewer below wraps it,
		/// so the whole screen scrolls as one piece.
		/// </summary>
		private readonly StackPanel page = new StackPanel { Margin = new Thickness(24) };
		/// <summary>
		/// Delegates handed in by the caller: open gives the alerts drawn as cards on the home tab,
		/// connected says whether the hub can be reached, answer takes an alert and "done" or
		/// "snooze", save persists the config, test rings a style with or without a service, and
		/// preview shows an alert look by its name.
		/// </summary>
		private readonly Func<IReadOnlyList<Alert>> open;
		private readonly Func<bool> connected;
		private readonly Action<Alert, string> answer;
		private readonly Action<Config> save;
		private readonly Action<string, Service> test;
		private readonly Action<string> preview;
		/// <summary>
		/// One timer serves two countdowns, and Tick tells them apart by state: the resend wait on
		/// the code page and the lifetime of a pairing code. The pages that show a countdown start
		/// it, and Tick stops it when the time runs out.
		/// </summary>
		private readonly DispatcherTimer clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
		private readonly Config config;
		private bool advanced;
		/// <summary>
		/// problem holds the error text for sign-in, pairing and payment outside the editor. Both
		/// problem and notice hold text that is already translated, not keys.
		/// </summary>
		private string problem;
		/// <summary>
		/// Non-null only while a code made by StartPair is on show. pairUntil is its UTC expiry,
		/// and countdown is the label Tick rewrites; Settings resets countdown to null on every
		/// render and sets it again only when the code card is drawn.
		/// </summary>
		private string pairCode;
		private DateTime pairUntil;
		private TextBlock countdown;
		private readonly ScrollViewer scroller;
		private const string ThinBar = "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ScrollBar'>\n  <Setter Property='Width' Value='10'/>\n  <Setter Property='MinWidth' Value='10'/>\n  <Setter Property='Template'>\n    <Setter.Value>\n      <ControlTemplate TargetType='ScrollBar'>\n        <Track Name='PART_Track' IsDirectionReversed='True'>\n          <Track.Thumb>\n            <Thumb>\n              <Thumb.Template>\n                <ControlTemplate TargetType='Thumb'>\n                  <Border Name='bar' Background='#33FFFFFF' CornerRadius='3' Width='6' Margin='0,6'/>\n                  <ControlTemplate.Triggers>\n                    <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bar' Property='Background' Value='#66FFFFFF'/></Trigger>\n                    <Trigger Property='IsDragging' Value='True'><Setter TargetName='bar' Property='Background' Value='#80FFFFFF'/></Trigger>\n                  </ControlTemplate.Triggers>\n                </ControlTemplate>\n              </Thumb.Template>\n            </Thumb>\n          </Track.Thumb>\n        </Track>\n      </ControlTemplate>\n    </Setter.Value>\n  </Setter>\n</Style>";
		/// <summary>
		/// 0 is the home tab and 1 the settings tab; any other value also draws the home list,
		/// because Refresh only checks for 1.
		/// </summary>
		private int tab;
		/// <summary>
		/// recent keeps at most ten answered alerts for the "earlier" list. all holds the whole
		/// latest list that Fetch received.
		/// </summary>
		private List<Alert> recent = new List<Alert>();
		private List<Alert> all = new List<Alert>();
		private List<Service> services = new List<Service>();
		/// <summary>
		/// A private copy of the service being edited, made by Open. While it is non-null, Refresh
		/// shows the editor in place of everything except the sign-in page.
		/// </summary>
		private Service editing;
		/// <summary>
		/// Paths of the person's own ring and notification sounds for the service in the editor.
		/// SoundList changes them, and they reach config.Own only when a save succeeds; null means
		/// a built-in sound is used.
		/// </summary>
		private string ownRing;
		private string ownNotify;
		private bool picking;
		/// <summary>
		/// Stays null until the first successful load, and after that the list is kept.
		/// templatesFailed means a load left nothing to show; it also stops Editor from starting
		/// StartTemplatesQuietly again on each redraw.
		/// </summary>
		private List<Template> templates;
		private bool templatesFailed;
		/// <summary>
		/// The editor's message line. Save, ConnectShop and the sound picker set it, and Open
		/// clears it.
		/// </summary>
		private string notice;
		/// <summary>
		/// deleting and signingOut arm a two-click confirmation: the first click only sets the flag
		/// and redraws the button in coral with a "sure?" wording.
		/// </summary>
		private bool deleting;
		/// <summary>
		/// Set when the last save was refused with HTTP 402, so that the editor can offer payment
		/// under the notice.
		/// </summary>
		private bool limitHit;
		/// <summary>
		/// Null means not known: AccountCard then shows an ellipsis and calls LoadAccount.
		/// Activated, Pay and SignOut set it to null to force a fresh read.
		/// </summary>
		private Account account;
		private bool signingOut;
		/// <summary>
		/// A non-null phone turns the sign-in form into the code form for that number. resendAt is
		/// the UTC time from which another text may be asked for.
		/// </summary>
		private string phone;
		private DateTime resendAt;
		private bool pairInstead;
		private TextBlock resendLabel;
		private bool moreSounds;
		/// <summary>
		/// Picks the editor page: 0 is connection, 1 is ring and 2 is more; Open resets it to 0.
		/// </summary>
		private int editorTab;
		/// <summary>
		/// A test-ring result belongs to the service id in testRingFor and is shown only on that
		/// service's editor. testRingGood chooses leaf or coral for the note.
		/// </summary>
		private long testRingFor;
		private string testRingNote;
		private bool testRingGood;
		/// <summary>
		/// ticked is the consent checkbox. waiting is true while ConnectShop polls the hub for new
		/// shop keys, and connectUrl is the page it opened, kept so that it can be reopened.
		/// </summary>
		private bool ticked;
		private bool waiting;
		private string connectUrl;
		/// <summary>
		/// Unfolds the secret fields of a self-connecting template, so keys can be typed by hand.
		/// </summary>
		private bool manualKeys;
		/// <summary>
		/// Stops LoadAccount from starting a second request while one is still running.
		/// </summary>
		private bool loadingAccount;

		/// <summary>
		/// The returned HRESULT is not read.
		/// </summary>
		[DllImport("dwmapi.dll", PreserveSig = true)]
		private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

		/// <summary>
		/// Sets a fixed size and colours, installs the thin scrollbar style for every ScrollBar in
		/// this window, and draws the first screen at once. The timer is not started here; the
		/// pages that show a countdown start it.
		/// </summary>
		public HomeWindow(Config config, Func<IReadOnlyList<Alert>> open, Func<bool> connected,
			Action<Alert, string> answer, Action<Config> save, Action<string, Service> test, Action<string> preview)
		{
			this.test = test;
			this.preview = preview;
			this.config = config;
			this.open = open;
			this.connected = connected;
			this.answer = answer;
			this.save = save;
			Title = Say.Text("app");
			Width = 460;
			Height = 780;
			ResizeMode = ResizeMode.CanMinimize;
			Background = Look.Spruce;
			WindowStartupLocation = WindowStartupLocation.CenterScreen;
			// A touch-sized bar; WPF's is grabbed by a mouse and missed by a finger.
			Resources[typeof(ScrollBar)] = (Style)XamlReader.Parse(ThinBar);
			scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = page, Background = Look.Spruce };
			Content = scroller;
			// The screen scrolls as one; nothing else may move it about underneath.
			page.RequestBringIntoView += (_, e) =>
			{
				// Marking every bring-into-view request as handled stops focus moves, such as
				// tabbing into a text box, from scrolling the page.
				e.Handled = true;
			};
			// The face keeps its own colours: Windows should round the corners but not dress them.
			SourceInitialized += (_, __) =>
			{
				// A native handle exists only from SourceInitialized on, so the attribute is set
				// here, with the value 1 passed as a 4-byte int.
				int dark = 1;
				DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 20, ref dark, 4);
			};
			clock.Tick += (_, __) => Tick();
			// When the window is activated on the settings tab outside the editor, the cached
			// account is dropped and the card is read again, so changes made elsewhere, such as a
			// payment in the browser, appear.
			Activated += (_, __) =>
			{
				if (config.Ready && tab == 1 && editing == null) { account = null; Refresh(); }
			};
			Closed += (_, __) =>
			{
				// Stops the timer and any sound preview, so that neither outlives the window.
				clock.Stop();
				Sounds.StopPreview();
			};
			Refresh();
		}

		// The countdown on the sign-in code and the resend timer, without a full rebuild;
		// the rebuild happens once, when the time runs out.
		private void Tick()
		{
			// The resend branch runs only before sign-in, on the code page, and while no pairing
			// code is on show. Math.Ceiling rounds up, so the label never reads 0 while time is
			// left: with 4.2 s left it shows 5. At 0 or less the clock stops and a redraw turns
			// the pill into "resend".
			if (!config.Ready && phone != null && pairCode == null)
			{
				int wait = (int)Math.Ceiling((resendAt - DateTime.UtcNow).TotalSeconds);
				if (wait <= 0)
				{
					clock.Stop();
					Refresh();
					return;
				}
				// resendLabel is the text inside the resend pill, kept by SignIn. Rewriting it
				// avoids a rebuild, which would create a new, empty code box and lose what was
				// typed.
				if (resendLabel != null)
				{
					resendLabel.Text = Say.Format("resend_in", Say.Digits(wait.ToString(CultureInfo.InvariantCulture)));
				}
				return;
			}
			// Otherwise the timer is counting a pairing code. Once the code has expired or been
			// cleared, it is dropped, the clock stops and the settings page redraws with the
			// add-device button again.
			TimeSpan left = pairUntil - DateTime.UtcNow;
			if (pairCode == null || left <= TimeSpan.Zero)
			{
				pairCode = null;
				clock.Stop();
				Refresh();
				return;
			}
			// Minutes are truncated and seconds padded to two digits: with 125.6 s left the label
			// reads "2:05".
			if (countdown != null) countdown.Text = Say.Format("code_left", Say.Digits($"{(int)left.TotalMinutes}:{left.Seconds:00}"));
		}

		/// <summary>
		/// Claims a pairing code before sign-in. Only digits are kept, so "123 456" becomes
		/// "123456"; digits of other scripts pass char.IsDigit and are sent unchanged. A 403 answer
		/// reads as a wrong code, and any other WebException as offline. A token is stored and
		/// saved before the redraw.
		/// </summary>
		private void Join(string typed)
		{
			string code = new string(typed.Where(char.IsDigit).ToArray());
			// Copied on the UI thread, so the worker uses only locals and the captured code.
			string url = config.Url;
			problem = null;
			new Thread(() =>
			{
				string token = null;
				string error = null;
				try { token = HubClient.Claim(url, code); }
				catch (WebException e) { error = (e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Forbidden ? "pair_wrong" : "pair_offline"; }
				Dispatcher.Invoke(() =>
				{
					if (token != null)
					{
						config.Token = token;
						save(config);
					}
					else problem = Say.Text(error);
					Refresh();
				});
			}) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Asks the hub for a code that another device can use to join. The answer is the code and
		/// its lifetime in seconds; the expiry is kept as an absolute UTC time and the clock
		/// starts. Tick is called once right after the redraw, so the countdown label is filled
		/// before the first tick a second later.
		/// </summary>
		private void StartPair()
		{
			problem = null;
			new Thread(() =>
			{
				(string, int)? made = null;
				try { made = HubClient.Pair(config); }
				catch (WebException) { /* said below */ }
				Dispatcher.Invoke(() =>
				{
					if (made != null)
					{
						pairCode = made.Value.Item1;
						pairUntil = DateTime.UtcNow.AddSeconds(made.Value.Item2);
						clock.Start();
					}
					else problem = Say.Text("pair_offline");
					Refresh();
					Tick();
				});
			}) { IsBackground = true }.Start();
		}

		public void ShowServices(List<Service> list)
		{
			// Fetch replaces this list again when its next request lands.
			services = list;
			tab = 0;
			Refresh();
		}

		/// <summary>
		/// Open resets waiting, manualKeys and editorTab to their defaults, so they have to be set
		/// after it. Open already redraws once, and the final Refresh shows the values given here.
		/// </summary>
		public void ShowShop(List<Template> catalog, Service service, bool waitingNow, bool manual, int tabIndex = 0)
		{
			templates = catalog;
			Open(service);
			waiting = waitingNow;
			manualKeys = manual;
			editorTab = tabIndex;
			Refresh();
		}

		public void ShowEditor(Service service, int index)
		{
			// editorTab is set after Open for the same reason as in ShowShop.
			Open(service);
			editorTab = index;
			Refresh();
		}

		public void ShowSignIn(string sentTo)
		{
			phone = sentTo;
			resendAt = DateTime.UtcNow.AddSeconds(42);
			Refresh();
			clock.Stop();
		}

		public void ShowAccount(Account sample)
		{
			// Because the account is non-null, AccountCard draws it without asking the hub.
			account = sample;
			tab = 1;
			Refresh();
		}

		public void ShowTab(int index)
		{
			tab = index;
			Refresh();
		}

		/// Opens the picker for a new service, on the home tab.
		public void AddService()
		{
			tab = 0;
			StartPicking();
		}

		/// Redraws from the current lists; cheap enough to call after any change.
		public void Refresh()
		{
			// The order of the checks below sets the priority: not signed in comes before
			// everything, then an open editor, then the picker, then the chosen tab. Title and
			// direction are set again first, because the language may just have changed.
			Title = Say.Text("app");
			FlowDirection = Say.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
			page.Children.Clear();
			// The sign-in page has no tabs and reuses Settings, which draws the form for whichever
			// way in is chosen.
			if (!config.Ready)
			{
				page.Children.Add(Look.Label(Say.Text("app"), 26, Look.Paper, false, true));
				TextBlock intro = Look.Label(Say.Text(pairInstead ? "welcome" : "sign_in_note"), 13, Look.Mist, false, false);
				intro.TextWrapping = TextWrapping.Wrap;
				page.Children.Add(intro);
				page.Children.Add(new Creature(Mood.Awake) { Height = 200, Margin = new Thickness(0, 8, 0, 14) });
				page.Children.Add(Settings());
				return;
			}
			if (editing != null)
			{
				Editor();
				return;
			}
			if (picking)
			{
				Picker();
				return;
			}
			page.Children.Add(Tabs());
			if (tab == 1)
			{
				page.Children.Add(Settings());
				return;
			}
			// The home tab reads live alerts and the connection state from the delegates on each
			// redraw. Fetch may start a background update, which redraws again only when it lands
			// while the home tab is chosen.
			IReadOnlyList<Alert> active = open();
			bool reachable = connected();
			Fetch();
			// An unreachable hub comes first. Otherwise one ringing alert gives Ringing even among
			// snoozed ones, any other open alert gives Worried, and none gives Awake.
			Mood mood = !reachable ? Mood.Asleep : active.Any(a => a.State == "ringing") ? Mood.Ringing : active.Count > 0 ? Mood.Worried : Mood.Awake;
			page.Children.Add(new Creature(mood) { Height = 210, Margin = new Thickness(0, 0, 0, 10) });
			// With three open alerts the heading is "home_many" filled with 3. The subtitle below
			// is empty whenever alerts are open, so only the cards speak.
			string heading = !reachable ? Say.Text("home_lost")
				: active.Count == 0 ? Say.Text("home_calm")
				: active.Count == 1 ? Say.Text("home_one")
				: Say.Format("home_many", Say.Digits(active.Count.ToString()));
			page.Children.Add(Look.Label(heading, 26, Look.Paper, false, true));
			string sub = !reachable ? Say.Text("home_lost_sub")
				: active.Count > 0 ? ""
				: services.Count > 0 ? Say.Format("home_calm_count", Say.Digits(services.Count.ToString()))
				: Say.Text("home_calm_sub");
			if (sub.Length > 0)
			{
				TextBlock line = Look.Label(sub, 13, Look.Mist, false, false);
				line.Margin = new Thickness(24, 4, 24, 0);
				page.Children.Add(line);
			}
			page.Children.Add(new Border { Height = 12 });
			foreach (Alert alert in active) page.Children.Add(Card(alert));
			if (services.Count > 0)
			{
				page.Children.Add(Heading(Say.Text("your_services")));
			}
			foreach (Service service in services)
			{
				page.Children.Add(ServiceCard(service));
			}
			// Adding needs the hub, so the button is hidden while it cannot be reached.
			if (reachable)
			{
				Button add = Look.Pill("+  " + Say.Text("add_service"), Look.Spruce, Look.Amber, StartPicking, 40);
				add.Margin = new Thickness(0, 2, 0, 0);
				page.Children.Add(add);
			}
			if (recent.Count > 0)
			{
				page.Children.Add(Heading(Say.Text("earlier")));
				page.Children.Add(History());
			}
		}

		/// <summary>
		/// Two equal columns; the inner margins leave a 12-unit gap between the pills. A switch
		/// scrolls to the top because the page under the tabs is rebuilt.
		/// </summary>
		private UIElement Tabs()
		{
			Grid grid = new Grid { Margin = new Thickness(0, 0, 0, 18) };
			for (int i = 0; i < 2; i++)
			{
				int index = i;
				grid.ColumnDefinitions.Add(new ColumnDefinition());
				// The loop's local button is also called tab, so the field is reached through
				// this.
				bool selected = this.tab == index;
				Button tab = Look.Pill(Say.Text(index == 0 ? "tab_home" : "tab_settings"),
					selected ? Look.Amber : Look.Moss, selected ? Look.Ink : Look.Mist,
					() => { this.tab = index; Refresh(); scroller.ScrollToTop(); }, 36);
				tab.Margin = new Thickness(index == 0 ? 0 : 6, 0, index == 0 ? 6 : 0, 0);
				Grid.SetColumn(tab, index);
				grid.Children.Add(tab);
			}
			return grid;
		}

		/// <summary>
		/// UTC time of the last Fetch start. Setting it to DateTime.MinValue makes the next Fetch
		/// run at once; saves, deletes, deliveries and a finished shop connection do this to force
		/// fresh lists.
		/// </summary>
		private DateTime fetched;

		/// The recent list and the service list come from the same hub the alerts do; a
		/// short interval is plenty, and re-rendering only when it is time keeps the window
		/// still while someone is reading it.
		private void Fetch()
		{
			// The timestamp is taken before the request, so a failed fetch also waits the full 15
			// seconds before the next try.
			if (DateTime.UtcNow - fetched < TimeSpan.FromSeconds(15)) return;
			fetched = DateTime.UtcNow;
			Config config = this.config;
			new Thread(() =>
			{
				List<Alert> latest = null;
				List<Service> watched = null;
				try { latest = HubClient.Recent(config); watched = HubClient.Services(config); }
				catch (WebException) { }
				// Both lists must arrive; if either call fails, nothing is replaced and the old
				// lists stay on screen.
				if (latest == null || watched == null) return;
				Dispatcher.Invoke(() =>
				{
					all = latest;
					// Only alerts in state "done" go to history, the first ten in the order the
					// hub sent them.
					recent = latest.Where(a => a.State == "done").Take(10).ToList();
					services = watched;
					// The redraw happens only while the home tab is chosen; otherwise the new
					// lists wait for the next Refresh.
					if (tab == 0) Refresh();
				});
			}) { IsBackground = true }.Start();
		}

		/// A small heading above a group of rows, in the shape of the Android lists.
		private static TextBlock Heading(string text)
		{
			TextBlock heading = Look.Label(text, 13, Look.Mist, true, false);
			heading.TextAlignment = TextAlignment.Left;
			heading.Margin = new Thickness(6, 16, 6, 8);
			return heading;
		}

		/// A single line that starts at the reading edge and is cut short with an ellipsis.
		private static TextBlock Start(string text, double size, Brush color, bool bold = false)
		{
			TextBlock line = Look.Label(text, size, color, bold, false);
			line.TextAlignment = TextAlignment.Left;
			line.TextTrimming = TextTrimming.CharacterEllipsis;
			line.TextWrapping = TextWrapping.NoWrap;
			return line;
		}

		/// One row of a list: the service's face, then what it is, then anything that
		/// falls to its right.
		private static Grid Row(UIElement face, string title, string line, Brush lineColor, UIElement end, double faceSize = 44)
		{
			// Three columns: the face at a fixed size, the text taking the rest with trimming, and
			// the end sized to its content. An empty second line is left out, so the title is
			// centred alone.
			Grid grid = new Grid();
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grid.ColumnDefinitions.Add(new ColumnDefinition());
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			Border icon = new Border { Width = faceSize, Height = faceSize, Child = face, VerticalAlignment = VerticalAlignment.Center };
			grid.Children.Add(icon);
			StackPanel text = new StackPanel { Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
			text.Children.Add(Start(title, 15, Look.Paper, true));
			if (!string.IsNullOrEmpty(line)) text.Children.Add(Start(line, 12, lineColor));
			Grid.SetColumn(text, 1);
			grid.Children.Add(text);
			if (end != null)
			{
				Grid.SetColumn(end, 2);
				grid.Children.Add(end);
			}
			return grid;
		}

		/// What a service is doing about itself, in one line a parent can read.
		private static string Watching(Service service)
		{
			// The checks run in order: an API service that is not connected, an API service known
			// to be down, any other service that is not a monitor, and last the monitors, which
			// join what is checked with its status.
			if (service.Kind == "api" && !service.Connected) return Say.Text("api_not_connected");
			if (service.Kind == "api" && service.Up == false) return Say.Text("api_unread");
			if (service.Kind != "monitor")
			{
				// A non-monitor shows its own about text if set. Otherwise it shows the template's
				// default in the current language, and if that is empty, a generic text.
				return string.IsNullOrEmpty(service.About) ? Say.Pick(service.AboutDefault) is string d && d.Length > 0 ? d : Say.Text("about_default") : service.About;
			}
			// Strict is tested first, so a strict monitor reads as a gateway check whatever its
			// type.
			string what = service.Strict || service.Type == "gateway" ? Say.Text("checks_gateway")
				: service.Type == "minecraft" || service.Type == "game" ? Say.Text("checks_game")
				: service.Type == "tcp" ? Say.Format("checks_port", Say.Digits(service.Port.ToString()))
				: Say.Text("checks_site");
			// Up null reads as new and false as down. When it is true and Status ends in
			// "players", the first word is the count, so "12 players" gives 12; any other status
			// reads as up.
			string status = service.Up != true ? (service.Up == false ? Say.Text("status_down") : Say.Text("status_new"))
				: service.Status.EndsWith("players", StringComparison.Ordinal) ? Say.Format("health_players", Say.Digits(service.Status.Split(' ')[0]))
				: Say.Text("status_up");
			return Say.Format("line", what, status);
		}

		/// The face of the service an alert came from, by its template.
		private string IconOf(Alert alert) => Icons.OfTemplate(services.FirstOrDefault(s => s.Id == alert.SourceId)?.Template);

		/// The watched services as rows: what each one is and how it is doing, tappable to
		/// open its settings. The line is inked coral when the service is down, paused or off.
		private UIElement ServiceCard(Service service)
		{
			// blocking means the service is known to be down and is drawn that way on its face.
			// quiet dims the face to 40% for a paused or stopped service.
			bool blocking = service.Up == false;
			bool quiet = service.Paused || service.Stopped;
			ServiceFace face = new ServiceFace(service.Name, blocking, Icons.OfTemplate(service.Template));
			face.Opacity = quiet ? 0.4 : 1;
			// The ring style's tag, and beside it the service's own on/off switch.
			StackPanel ends = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
			ends.Children.Add(Tag(service.Style));
			// This switch flips the list's own object through Flip, not an editor copy, and saves
			// at once.
			Button toggle = OnOff(!service.Stopped, () => Flip(service));
			toggle.Margin = new Thickness(8, 0, 0, 0);
			ends.Children.Add(toggle);
			// The line shows the paused text first, then the off text, then Watching. Tapping the
			// row opens a copy of the service in the editor.
			return Look.Tile(Row(face, service.Name, service.Paused ? Say.Text("paused_line") : service.Stopped ? Say.Text("service_off_line") : Watching(service),
					blocking || quiet ? Look.Coral : Look.Mist, ends), () => Open(service), service.Name);
		}

		/// The one switch the app uses, both in a row of the list and on the editor.
		/// Amber says it is on; moss says it is off and silent.
		private static Button OnOff(bool on, Action flip)
		{
			// MinWidth keeps both wordings the same width, so the row does not shift when the
			// switch is flipped.
			Button toggle = Look.Pill(Say.Text(on ? "switch_on" : "switch_off"), on ? Look.Amber : Look.MossLight, on ? Look.Ink : Look.Mist, flip, 30);
			toggle.MinWidth = 62;
			toggle.VerticalAlignment = VerticalAlignment.Center;
			// The switch lives inside a row that can be opened: it must not open it too.
			toggle.Click += (_, e) => e.Handled = true;
			return toggle;
		}

		/// Flips a service at once on screen, then saves it to the hub and flips it back
		/// if that fails.
		private void Flip(Service service)
		{
			// The change is shown before the hub answers. The worker saves this same object; on a
			// WebException the flag is flipped back on the UI thread, and the hub's reason, or the
			// offline text, is shown in a message box.
			service.Stopped = !service.Stopped;
			Refresh();
			Config config = this.config;
			new Thread(() =>
			{
				string problem = null;
				try { HubClient.Save(config, service); }
				catch (WebException e) { problem = HubClient.Reason(e) ?? Say.Text("pair_offline"); }
				if (problem == null) return;
				Dispatcher.Invoke(() =>
				{
					service.Stopped = !service.Stopped;
					Refresh();
					MessageBox.Show(this, problem, "Siren");
				});
			}) { IsBackground = true }.Start();
		}

		/// The whole service's switch at the top of the editor, with a sentence on what it means.
		private UIElement ServiceSwitch(Service service)
		{
			StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
			text.Children.Add(Start(Say.Text("service_on"), 14, Look.Paper, true));
			TextBlock note = Start(Say.Text(service.Stopped ? "service_off_note" : "service_on_note"), 12, service.Stopped ? Look.Coral : Look.Mist);
			note.TextWrapping = TextWrapping.Wrap;
			text.Children.Add(note);
			Grid row = new Grid();
			row.ColumnDefinitions.Add(new ColumnDefinition());
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			row.Children.Add(text);
			// Unlike the list switch, this changes only the editor copy; the hub learns of it with
			// Save.
			Button toggle = OnOff(!service.Stopped, () => { service.Stopped = !service.Stopped; Refresh(); });
			Grid.SetColumn(toggle, 1);
			row.Children.Add(toggle);
			return new Border { Child = row, Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 0, 10), CornerRadius = new CornerRadius(14), Background = Look.Moss };
		}

		/// Which kinds of event the service may reach the person with at all, one switch per kind.
		private void CategorySwitches(StackPanel page, Service service, Template template)
		{
			page.Children.Add(Heading(Say.Text("which_alerts")));
			TextBlock note = Start(Say.Text("which_alerts_note"), 12, Look.Mist);
			note.TextWrapping = TextWrapping.Wrap;
			note.Margin = new Thickness(4, 0, 4, 6);
			page.Children.Add(note);
			// off is the set of disabled category ids. Each switch keeps its own id and state from
			// this render, adds or removes that id, and writes the set back sorted ordinally, so a
			// set holding "b" and "a" is stored as ["a", "b"].
			HashSet<string> off = template.OffFor(service);
			StackPanel rows = new StackPanel();
			// The second element of each category is not used here.
			foreach ((string id, bool _, IDictionary<string, object> words, IDictionary<string, object> about) in template.Categories)
			{
				string name = id;
				bool on = !off.Contains(id);
				Button toggle = OnOff(on, () =>
				{
					if (on) off.Add(name); else off.Remove(name);
					service.Off = off.OrderBy(x => x, StringComparer.Ordinal).ToList();
					Refresh();
				});
				StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
				// A category that is turned off has its name drawn in mist rather than paper.
				text.Children.Add(Start(Say.Pick(words), 13, on ? Look.Paper : Look.Mist, true));
				if (about != null)
				{
					TextBlock detail = Start(Say.Pick(about), 11, Look.Mist);
					detail.TextWrapping = TextWrapping.Wrap;
					text.Children.Add(detail);
				}
				Grid row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
				row.ColumnDefinitions.Add(new ColumnDefinition());
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				row.Children.Add(text);
				Grid.SetColumn(toggle, 1);
				row.Children.Add(toggle);
				rows.Children.Add(row);
			}
			page.Children.Add(Group(rows));
		}

		/// <summary>
		/// Builds a new Service from the given one's values, so edits change the copy and the list
		/// keeps its values until Save brings back the hub's answer. NewSecrets and Off get new
		/// collections; Secrets is assigned as it is. A service made by Template.Start() opens
		/// unsaved, and an Id of 0 is treated throughout as not yet saved.
		/// </summary>
		private void Open(Service service)
		{
			editing = new Service
			{
				Id = service.Id, Name = service.Name, Kind = service.Kind, Style = service.Style, Type = service.Type,
				Key = service.Key, About = service.About, Link = service.Link, DoneLabel = service.DoneLabel, SnoozeLabel = service.SnoozeLabel, SnoozeMinutes = service.SnoozeMinutes,
				Url = service.Url, Host = service.Host, Port = service.Port, Keyword = service.Keyword, Strict = service.Strict,
				Template = service.Template, AboutDefault = service.AboutDefault, Setup = service.Setup, Gateway = service.Gateway,
				Secrets = service.Secrets, NewSecrets = new Dictionary<string, string>(service.NewSecrets), Consent = service.Consent,
				Status = service.Status, Up = service.Up, Sound = service.Sound, Stopped = service.Stopped, Off = service.Off == null ? null : new List<string>(service.Off),
			};
			// Every piece of per-editor state is reset, so nothing carries over from the service
			// edited before.
			editorTab = 0;
			moreSounds = false;
			limitHit = false;
			// The person's own sounds are read from the config under this service's id and become
			// the editor's pending choices.
			ownRing = Sounds.Own(config, service.Id, "call");
			ownNotify = Sounds.Own(config, service.Id, "notify");
			ticked = false;
			waiting = false;
			manualKeys = false;
			picking = false;
			notice = null;
			deleting = false;
			testRingFor = 0;
			testRingNote = null;
			Refresh();
			scroller.ScrollToTop();
		}

		// The picker asks for the templates only now, when its page is opened.

		private void StartPicking()
		{
			// The picker is shown at once, with either the cached list or a loading line, before
			// the hub is asked.
			picking = true;
			templatesFailed = false;
			Refresh();
			scroller.ScrollToTop();
			Config config = this.config;
			new Thread(() =>
			{
				List<Template> loaded = null;
				try { loaded = HubClient.Templates(config); }
				catch (WebException) { /* said below, when there is still nothing to show */ }
				Dispatcher.Invoke(() =>
				{
					if (loaded != null) templates = loaded;
					else templatesFailed = templates == null;
					if (picking) Refresh();
				});
			}) { IsBackground = true }.Start();
		}

		/// The chooser: what is being watched, in two groups.
		private void Picker()
		{
			Grid back = new Grid { Margin = new Thickness(0, 0, 0, 14) };
			back.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			back.ColumnDefinitions.Add(new ColumnDefinition());
			back.Children.Add(Look.Pill((Say.Rtl ? "→  " : "←  ") + Say.Text("back"), Look.Moss, Look.Paper, () => { picking = false; Refresh(); }, 36));
			page.Children.Add(back);
			TextBlock heading = Look.Label(Say.Text("add_title"), 22, Look.Paper, false, true);
			heading.Margin = new Thickness(0, 0, 0, 4);
			page.Children.Add(heading);
			if (templates == null)
			{
				TextBlock line = Look.Label(templatesFailed ? Say.Text("templates_offline") : Say.Text("loading"), 13, templatesFailed ? Look.Coral : Look.Mist, false, false);
				line.Margin = new Thickness(0, 24, 0, 0);
				page.Children.Add(line);
				return;
			}
			// Only the "news" and "watch" groups appear, in that order. Templates of any other
			// group are not listed, and an empty group gets no heading.
			foreach ((string group, string title, Brush color) in new[]
			{
				("news", "group_news", Look.Amber), ("watch", "group_watch", Look.Leaf)
			})
			{
				List<Template> shown = templates.Where(t => t.Group == group).ToList();
				if (shown.Count == 0) continue;
				page.Children.Add(Heading(Say.Text(title)));
				foreach (Template entry in shown)
				{
					Grid content = Row(new Border
						{
							Width = 44, Height = 44, CornerRadius = new CornerRadius(12),
							Background = new SolidColorBrush(Color.FromArgb(41, ((SolidColorBrush)color).Color.R, ((SolidColorBrush)color).Color.G, ((SolidColorBrush)color).Color.B)),
							Child = new Path
							{
								Data = Geometry.Parse(Icons.For(entry.Icon)), Fill = color,
								Width = 22, Height = 22, Stretch = Stretch.Uniform
							}
						}, Say.Pick(entry.Name), Say.Pick(entry.Note), Look.Mist, null, 44);
					Template chosen = entry;
					// Choosing a template opens the editor on a new, unsaved service made from it.
					Button row = Look.Tile(content, () => Open(chosen.Start()), Say.Pick(entry.Name));
					page.Children.Add(row);
				}
			}
		}

		private void Close()
		{
			// Leaving the editor stops previews and drops the copy, so unsaved edits are lost.
			// fetched is cleared so that the home list is fetched again.
			Sounds.StopPreview();
			editing = null;
			fetched = DateTime.MinValue;
			Refresh();
			scroller.ScrollToTop();
		}

		// The shop's own consent, shown once, before any of its keys ride a push.
		private void ConsentPage(Service service)
		{
			Grid back = new Grid { Margin = new Thickness(0, 0, 0, 14) };
			back.Children.Add(Look.Pill((Say.Rtl ? "→  " : "←  ") + Say.Text("back"), Look.Moss, Look.Paper, Close, 36));
			page.Children.Add(back);

			TextBlock heading = Look.Label(Say.Text("consent_title"), 22, Look.Paper, false, true);
			heading.Margin = new Thickness(0, 6, 0, 14);
			page.Children.Add(heading);

			StackPanel points = new StackPanel();
			// Four fixed points, each drawn with an amber dot on its first line.
			foreach (string key in new[] { "consent_1", "consent_2", "consent_3", "consent_4" })
			{
				Grid row = new Grid { Margin = new Thickness(0, 8, 0, 0) };
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				row.ColumnDefinitions.Add(new ColumnDefinition());
				row.Children.Add(new Border { Width = 6, Height = 6, CornerRadius = new CornerRadius(3), Background = Look.Amber, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 8, 0, 0) });
				TextBlock words = Start(Say.Text(key), 13, Look.Paper);
				words.TextWrapping = TextWrapping.Wrap;
				words.Margin = new Thickness(10, 0, 0, 0);
				Grid.SetColumn(words, 1);
				row.Children.Add(words);
				points.Children.Add(row);
			}
			page.Children.Add(Group(points));

			if (HubClient.TermsUrl.Length > 0)
			{
				Button read = Look.Pill(Say.Text("consent_read"), Look.Spruce, Look.Amber, () =>
				{
					// The language is added with "?" or "&" depending on whether the link already
					// has a query: ".../terms" becomes ".../terms?lang=en", and ".../terms?a=1"
					// becomes ".../terms?a=1&lang=en".
					string link = $"{HubClient.TermsUrl}{(HubClient.TermsUrl.Contains("?") ? "&" : "?")}lang={Say.Language}";
					try { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); }
					catch (Win32Exception) { /* there is no browser; nothing can be done */ }
				}, 36);
				read.Margin = new Thickness(0, 10, 0, 0);
				read.HorizontalAlignment = HorizontalAlignment.Left;
				page.Children.Add(read);
			}

			Button agree = Look.Pill((ticked ? "✓  " : "○  ") + Say.Text("consent_accept"),
				ticked ? Look.MossLight : Look.Moss, Look.Paper, () => { ticked = !ticked; Refresh(); }, 44);
			agree.Margin = new Thickness(0, 16, 0, 0);
			page.Children.Add(agree);
			// This button is always drawn but does nothing until the box is ticked.
			Button carry = Look.Pill(Say.Text("consent_go"), ticked ? Look.Amber : Look.Moss,
				ticked ? Look.Ink : Look.Mist, () =>
				{
					if (!ticked) return;
					// Agreeing records the terms version on the editor copy only, so it is stored
					// with the next Save. Because Consent is then non-empty, Editor no longer
					// stops at this page.
					service.Consent = HubClient.TermsVersion;
					Refresh();
					scroller.ScrollToTop();
				}, 48);
			carry.Margin = new Thickness(0, 10, 0, 0);
			page.Children.Add(carry);
		}

		private static void OpenInBrowser(string url)
		{
			try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
			catch (Win32Exception) { /* no browser at all; nothing to open */ }
		}

		private void SaveAndConnect(Service service)
		{
			string link = (service.Link ?? "").Trim();
			if (link.Length > 0 && !link.Contains("://")) link = "https://" + link;
			if (!Uri.TryCreate(link, UriKind.Absolute, out Uri site) || (site.Scheme != Uri.UriSchemeHttps && site.Scheme != Uri.UriSchemeHttp) || !site.Host.Contains("."))
			{
				notice = Say.Text("connect_no_shop");
				Refresh();
				return;
			}
			// The trailing slash is trimmed before saving. On success, ConnectShop receives the
			// copy that Save reopened.
			service.Link = link.TrimEnd('/');
			Save(saved => ConnectShop(saved));
		}

		// The bare host (no scheme, no path), the one the hub stores and the servers return.
		private static string ShopHost(Service service)
		{
			// A link that does not parse as absolute is shown as it was typed.
			return Uri.TryCreate(service.Link ?? "", UriKind.Absolute, out Uri site) ? site.Host : service.Link ?? "";
		}

		private void ConnectShop(Service service)
		{
			// The keys as they are now; the wait below ends when the hub holds different ones.
			Config config = this.config;
			long id = service.Id;
			// Fingerprint of the current keys: sorted "key=value" pairs joined by "|", so keys a=1
			// and b=2 give "a=1|b=2" whatever their order.
			string before = string.Join("|", service.Secrets.OrderBy(pair => pair.Key).Select(pair => pair.Key + "=" + pair.Value));
			new Thread(() =>
			{
				string url = null;
				string problem = null;
				try { url = HubClient.ConnectUrl(config, id); }
				catch (WebException e) { problem = HubClient.Reason(e) ?? Say.Text("pair_offline"); }
				Dispatcher.Invoke(() =>
				{
					// If the editor has moved on to another copy, whether closed, reopened or
					// saved, the answer is dropped.
					if (editing != service) return;
					if (url == null)
					{
						notice = problem;
						Refresh();
						return;
					}
					connectUrl = url;
					OpenInBrowser(url);
					notice = null;
					waiting = true;
					Refresh();
				});
				if (url == null) return;
				// The key lands on the hub when the shop is chosen there; the window is left
				// exactly as it was when the click happened, and returns to its rest on arrival.
				for (int attempt = 0; attempt < 200; attempt++)
				{
					Thread.Sleep(3000);
					Service fresh = null;
					try { fresh = HubClient.Services(config).FirstOrDefault(s => s.Id == id); }
					catch (WebException) { /* keep waiting */ }
					bool done = false;
					// Invoke waits for the UI thread, so done is set before it is checked below.
					Dispatcher.Invoke(() =>
					{
						// Polling stops when the editor shows another copy or Cancel has cleared
						// waiting.
						if (editing != service || !waiting) { done = true; return; }
						// Keeps waiting while the service is missing, has no keys, or still has
						// the same keys as before.
						if (fresh == null || fresh.Secrets.Count == 0 || string.Join("|", fresh.Secrets.OrderBy(pair => pair.Key).Select(pair => pair.Key + "=" + pair.Value)) == before)
						{
							return;
						}
						// Only the keys and status are taken from the hub, so other unsaved edits
						// in the copy stay. fetched is cleared so the home list picks up the
						// change.
						service.Secrets = fresh.Secrets;
						service.Status = fresh.Status;
						service.Up = fresh.Up;
						notice = null;
						waiting = false;
						fetched = DateTime.MinValue;
						done = true;
						Refresh();
					});
					if (done) return;
				}
			}) { IsBackground = true }.Start();
		}

		private void Editor()
		{
			Service service = editing;
			// Looked up for the consent gate. It is looked up again below, because
			// StartTemplatesQuietly may fill the list between renders.
			Template template = templates?.FirstOrDefault(t => t.Id == service.Template);
			if (template != null && template.Consent && string.IsNullOrEmpty(service.Consent))
			{
				// The shops that take our key on without asking every alert: say plainly
				// where it will be taken, once, and only with this one's agreement.
				if (service.Id == 0 || template.Fields.Any(f => f.To.StartsWith("secrets.", StringComparison.Ordinal)))
				{
					ConsentPage(service);
					return;
				}
			}
			// Top bar: back, the name, and Save which is always reachable.
			Grid top = new Grid { Margin = new Thickness(0, 0, 0, 14) };
			top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			top.ColumnDefinitions.Add(new ColumnDefinition());
			top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			Button back = Look.Pill((Say.Rtl ? "→  " : "←  ") + Say.Text("back"), Look.Moss, Look.Paper, Close, 36);
			top.Children.Add(back);
			TextBlock name = Look.Label(service.Name, 18, Look.Paper, false, true);
			name.VerticalAlignment = VerticalAlignment.Center;
			name.TextTrimming = TextTrimming.CharacterEllipsis;
			name.TextWrapping = TextWrapping.NoWrap;
			Grid.SetColumn(name, 1);
			top.Children.Add(name);
			// Save is drawn in muted moss while the template connects itself, keys are not being
			// typed by hand, and nothing is connected yet; the connect button then carries the
			// main action.
			bool mutedSave = template?.Connect != null && !manualKeys && (service.Id == 0 || service.Secrets.Count == 0);
			Button save = Look.Pill(Say.Text("save"), mutedSave ? Look.Moss : Look.Amber, mutedSave ? Look.Mist : Look.Ink, Save, 36);
			Grid.SetColumn(save, 2);
			top.Children.Add(save);
			page.Children.Add(top);
			if (notice != null)
			{
				// notice holds translated text, so success is found by comparing it with each
				// success key's text in the current language. Anything else, such as an error, is
				// drawn in coral.
				bool good = new[] { "saved", "saved_connect", "connect_wait", "connect_done" }.Any(key => notice == Say.Text(key));
				TextBlock line = Look.Label(notice, 13, good ? Look.Leaf : Look.Coral, true, false);
				line.TextWrapping = TextWrapping.Wrap;
				line.Margin = new Thickness(0, 0, 0, 8);
				page.Children.Add(line);
				// The pay offer appears only after a 402 refusal and when the account offers
				// payment.
				if (limitHit && account?.ShowPay == true)
				{
					Button pay = Look.Pill(Say.Format("buy_year", PriceText(1000000)), Look.Amber, Look.Ink, Pay, 40);
					pay.Margin = new Thickness(0, 0, 0, 12);
					page.Children.Add(pay);
				}
			}
			template = templates?.FirstOrDefault(t => t.Id == service.Template);
			// With no template found, never loaded and not failed, a background load starts. It
			// sets templatesFailed first, so the next redraw does not start another one.
			if (template == null && !string.IsNullOrEmpty(service.Template) && templates == null && !templatesFailed)
			{
				StartTemplatesQuietly();
			}
			// Without a template the form is empty, and the connection tab falls back to address
			// fields for monitors or an about field for other services.
			List<FormField> form = template?.Fields ?? new List<FormField>();
			// Every editor says first whether the service is on at all.
			page.Children.Add(ServiceSwitch(service));
			// Three short pages: how to connect, how to be reached, the rest.
			page.Children.Add(EditorTabs());
			if (editorTab == 0) ConnectionTab(page, service, template, form);
			else if (editorTab == 1) RingTab(page, service, template, form);
			else MoreTab(page, service, template, form);
		}

		/// Connection, Ring, More.
		private UIElement EditorTabs()
		{
			// Three equal columns with an 8-unit gap between pills; switching pages scrolls to the
			// top.
			Grid row = new Grid { Margin = new Thickness(0, 0, 0, 12) };
			string[] names = { "tab_connection", "tab_ring", "tab_more" };
			for (int i = 0; i < names.Length; i++)
			{
				int at = i;
				row.ColumnDefinitions.Add(new ColumnDefinition());
				bool on = editorTab == i;
				Button tab = Look.Pill(Say.Text(names[i]), on ? Look.Amber : Look.Moss,
					on ? Look.Ink : Look.Paper, () => { editorTab = at; Refresh(); scroller.ScrollToTop(); }, 38);
				tab.Margin = new Thickness(i == 0 ? 0 : 4, 0, i == names.Length - 1 ? 0 : 4, 0);
				Grid.SetColumn(tab, i);
				row.Children.Add(tab);
			}
			return row;
		}

		/// What the service is: name, shop or address, and the steps to connect them.
		private void ConnectionTab(StackPanel page, Service service, Template template, List<FormField> form)
		{
			// Self-connecting templates get their keys from the shop, so their secret fields are
			// hidden unless manual keys are unfolded.
			bool selfConnect = template?.Connect != null;
			// Shops that connect themselves lead with one sentence about connecting
			// until their keys have arrived.
			if (template != null && selfConnect && (service.Id == 0 || service.Secrets.Count <= 0))
			{
				TextBlock intro = Start(Say.Format("connect_intro", Say.Pick(template.Connect)), 13, Look.Paper);
				intro.TextWrapping = TextWrapping.Wrap;
				intro.Margin = new Thickness(2, 0, 2, 12);
				page.Children.Add(intro);
			}
			else if (service.Id != 0 && service.Setup.Count > 0 && notice == Say.Text("saved_connect"))
			{
				page.Children.Add(ConnectSteps(service.Setup));
			}
			StackPanel box = new StackPanel();
			Text(box, Say.Text("name"), service.Name, v => service.Name = v);
			if (template != null)
			{
				foreach (FormField field in form.Where(f => !selfConnect || !f.Secret))
				{
					Setting(box, service, field);
				}
				if (selfConnect)
				{
					ConnectCard(box, service, template);
					Button by = Look.Pill(Say.Text("manual_keys") + (manualKeys ? "  ▴" : "  ▾"), Look.Spruce, Look.Mist, () => { manualKeys = !manualKeys; Refresh(); }, 32);
					by.Margin = new Thickness(0, 12, 0, 0);
					box.Children.Add(by);
					if (manualKeys)
					{
						foreach (FormField field in form.Where(f => f.Secret))
						{
							Setting(box, service, field);
						}
					}
				}
				if (template.Notice != null)
				{
					TextBlock more = Start(Say.Pick(template.Notice), 11, Look.Mist);
					more.TextWrapping = TextWrapping.Wrap;
					more.Margin = new Thickness(2, 10, 2, 0);
					box.Children.Add(more);
				}
			}
			else if (service.Kind == "monitor")
			{
				if (service.Type == "http")
				{
					Text(box, Say.Text("site_address"), service.Url, v => service.Url = v, true);
				}
				else
				{
					Text(box, Say.Text("server_address"), service.Host, v => service.Host = v, true);
					// Only digits are kept: "80a80" gives 8080, while an empty value or one too
					// large for an int gives 0.
					Text(box, Say.Text("port"), service.Port.ToString(), v => service.Port = int.TryParse(new string(v.Where(char.IsDigit).ToArray()), out int p) ? p : 0, true);
				}
			}
			else
			{
				Text(box, Say.Text("about_label"), service.About, v => service.About = v);
				TextBlock note = Start(Say.Text("about_note"), 11, Look.Mist);
				note.TextWrapping = TextWrapping.Wrap;
				note.Margin = new Thickness(2, 4, 2, 0);
				box.Children.Add(note);
			}
			page.Children.Add(Group(box));
			// The steps at the bottom show for a self-connecting service only when manual keys are
			// open; for any other service they show whenever they are not already at the top.
			if (service.Id != 0 && service.Setup.Count > 0 && (selfConnect ? manualKeys : notice != Say.Text("saved_connect")))
			{
				page.Children.Add(ConnectSteps(service.Setup));
			}
			// A saved plain service with no steps gets the address to send events to: the hub URL
			// without its trailing slash plus "/v1/events", next to the service's key.
			if (service.Id != 0 && !selfConnect && service.Kind != "monitor" && service.Setup.Count == 0)
			{
				page.Children.Add(Heading(Say.Text("sending")));
				StackPanel send = new StackPanel();
				send.Children.Add(Copyable(Say.Text("send_address"), config.Url.TrimEnd('/') + "/v1/events"));
				send.Children.Add(new Border { Height = 1, Background = Look.MossLight, Margin = new Thickness(0, 8, 0, 8) });
				send.Children.Add(Copyable(Say.Text("send_key"), service.Key));
				page.Children.Add(Group(send));
			}
		}

		private void ConnectCard(StackPanel box, Service service, Template template)
		{
			// Three states: nothing connected and not waiting draws the big connect button;
			// waiting draws reopen and cancel; connected draws the shop's host with "connect
			// again".
			if (!waiting && (service.Id == 0 || service.Secrets.Count <= 0))
			{
				Button go = Look.Pill(Say.Pick(template.Connect), Look.Amber, Look.Ink, () => SaveAndConnect(service), 52);
				go.Margin = new Thickness(0, 16, 0, 0);
				box.Children.Add(go);
				return;
			}
			StackPanel card = new StackPanel();
			TextBlock line = waiting ? Start(Say.Text("connect_waiting"), 14, Look.Amber, true)
				: Start("✓  " + Say.Format("connect_linked", "\u2066" + ShopHost(service) + "\u2069"), 14, Look.Leaf, true);
			line.TextWrapping = TextWrapping.Wrap;
			card.Children.Add(line);
			TextBlock note = Start(Say.Text(waiting ? "connect_waiting_note" : "connect_linked_note"), 12, Look.Mist);
			note.TextWrapping = TextWrapping.Wrap;
			note.Margin = new Thickness(0, 4, 0, 10);
			card.Children.Add(note);
			WrapPanel row = new WrapPanel();
			void action(string text, Action act)
			{
				Button b = Look.Pill(Say.Text(text), Look.MossLight, Look.Paper, act, 32);
				b.Margin = new Thickness(0, 0, 6, 0);
				row.Children.Add(b);
			}
			if (waiting)
			{
				// Reopen uses the stored page. Cancel only clears waiting, and the polling in
				// ConnectShop ends at its next check.
				action("connect_reopen", () => { if (connectUrl != null) OpenInBrowser(connectUrl); });
				action("connect_cancel", () => { waiting = false; Refresh(); });
			}
			else action("connect_again", () => SaveAndConnect(service));
			card.Children.Add(row);
			box.Children.Add(new Border
			{
				Background = Look.Spruce, CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 12, 14, 12),
				Margin = new Thickness(0, 16, 0, 0), Child = card,
				BorderBrush = waiting ? Look.Amber : Look.Leaf, BorderThickness = new Thickness(1)
			});
		}

		/// How it is reached: the ring, the sound, its own switches - what reaches a person when it fires.
		private void RingTab(StackPanel page, Service service, Template template, List<FormField> form)
		{
			// One switch per kind of event where the service names them.
			if (template != null && template.Categories.Count > 0)
			{
				CategorySwitches(page, service, template);
			}
			page.Children.Add(Heading(Say.Text("how_to_reach")));
			Grid grid = new Grid();
			// The three ring styles, in equal columns; the chosen one is amber.
			string[] styles = { "call", "alarm", "notify" };
			for (int i = 0; i < styles.Length; i++)
			{
				string style = styles[i];
				grid.ColumnDefinitions.Add(new ColumnDefinition());
				bool on = service.Style == style;
				Button button = Look.Pill(Say.Text("mode_" + style), on ? Look.Amber : Look.Moss, on ? Look.Ink : Look.Paper, () =>
				{
					// Switching to a style of a different sound family clears the chosen sound, so
					// a sound of the wrong family is not kept.
					if (Sounds.Family(style) != Sounds.Family(service.Style)) service.Sound = "";
					service.Style = style;
					Refresh();
				}, 40);
				button.Margin = new Thickness(i == 0 ? 0 : 4, 0, i == styles.Length - 1 ? 0 : 4, 0);
				Grid.SetColumn(button, i);
				grid.Children.Add(button);
			}
			page.Children.Add(grid);
			TextBlock modeNote = Start(Say.Text("mode_" + service.Style + "_note"), 12, Look.Mist);
			modeNote.TextWrapping = TextWrapping.Wrap;
			modeNote.Margin = new Thickness(4, 8, 4, 0);
			page.Children.Add(modeNote);
			page.Children.Add(Heading(Say.Text("sound")));
			page.Children.Add(SoundList(service));
			// Try rings locally through the test delegate with the current, unsaved style. The
			// test-ring button below asks the hub instead, and only for a saved service.
			Button tryIt = Look.Pill(Say.Text("try_mode"), Look.Spruce, Look.Amber, () => test(service.Style, service), 36);
			tryIt.Margin = new Thickness(0, 6, 0, 0);
			page.Children.Add(tryIt);
			if (service.Id != 0) TestRingButton(page, service);
			page.Children.Add(Heading(Say.Text("second_action")));
			StackPanel rows = new StackPanel();
			// A template that fills in its own link says so; otherwise the link
			// field is shown unless the template's form already has one.
			if (template != null && template.AutoLink)
			{
				TextBlock auto = Look.Label(Say.Text("auto_link_note"), 13, Look.Leaf, false, false);
				auto.TextWrapping = TextWrapping.Wrap;
				auto.Margin = new Thickness(4, 4, 4, 4);
				rows.Children.Add(auto);
			}
			else if (form.All(f => f.To != "rules.link"))
			{
				Text(rows, Say.Text("link_label"), service.Link, v => service.Link = v, true);
			}
			if (rows.Children.Count > 0) page.Children.Add(Group(rows));
		}

		/// Asks the hub to send one test alert for this service, and says how that went.
		private void TestRingButton(StackPanel page, Service service)
		{
			// A test still being sent is recognised by its note text, so further clicks do nothing
			// until it is answered.
			bool sending = testRingFor == service.Id && testRingNote == Say.Text("test_ring_sending");
			Button ring = Look.Pill(Say.Text("test_ring"), Look.Spruce, Look.Amber, () =>
			{
				if (sending) return;
				testRingFor = service.Id;
				testRingNote = Say.Text("test_ring_sending");
				testRingGood = true;
				Refresh();
				Config config = this.config;
				long id = service.Id;
				new Thread(() =>
				{
					string error = null;
					try { HubClient.TestRing(config, id); }
					catch (WebException e) { error = HubClient.Status(e) == 404 ? Say.Text("test_ring_missing") : (HubClient.Reason(e) ?? Say.Text("pair_offline")); }
					Dispatcher.Invoke(() =>
					{
						// The result is dropped if a test for another service has started since.
						if (testRingFor != id) return;
						testRingNote = error ?? Say.Text("test_ring_sent");
						testRingGood = error == null;
						// Only when this is what is on screen.
						if (editing?.Id == id) Refresh();
					});
				}) { IsBackground = true }.Start();
			}, 36);
			ring.Margin = new Thickness(0, 6, 0, 0);
			page.Children.Add(ring);
			// Without a result for this service, the general explanation is shown in mist.
			bool show = testRingFor == service.Id && testRingNote != null;
			TextBlock line = Start(show ? testRingNote : Say.Text("test_ring_note"), 12, show ? (testRingGood ? Look.Leaf : Look.Coral) : Look.Mist);
			line.TextWrapping = TextWrapping.Wrap;
			line.Margin = new Thickness(4, 6, 4, 0);
			page.Children.Add(line);
		}

		/// The rest of the editor: every shown word, the snooze length, delete.
		private void MoreTab(StackPanel page, Service service, Template template, List<FormField> form)
		{
			StackPanel rows = new StackPanel();
			if (template != null && service.Kind == "webhook")
			{
				// The about field appears here only for webhook templates whose form does not
				// already fill rules.about.
				if (form.All(f => f.To != "rules.about")) Text(rows, Say.Text("about_label"), service.About, v => service.About = v);
			}
			// The done label applies to calls and alarms; snooze words and minutes apply only to
			// alarms.
			if (service.Style != "notify") Text(rows, Say.Text("done_label"), service.DoneLabel, v => service.DoneLabel = v);
			if (service.Style == "alarm")
			{
				Text(rows, Say.Text("snooze_label"), service.SnoozeLabel, v => service.SnoozeLabel = v);
				// Only digits are kept, so "10 min" gives 10, and an empty value gives 0.
				Text(rows, Say.Text("snooze_minutes"), service.SnoozeMinutes.ToString(), v => service.SnoozeMinutes = int.TryParse(new string(v.Where(char.IsDigit).ToArray()), out int n) ? n : 0, true);
			}
			if (rows.Children.Count > 0) page.Children.Add(Group(rows));
			if (service.Id != 0)
			{
				// Only a saved service can be deleted; the first click arms the button, and the
				// second sends the request.
				Button removing = Look.Pill(deleting ? Say.Text("delete_sure") : Say.Text("delete_service"), deleting ? Look.Coral : Look.Spruce, deleting ? Look.Ink : Look.Coral, Delete, 40);
				removing.Margin = new Thickness(0, 18, 0, 4);
				page.Children.Add(removing);
			}
		}

		/// Loads the templates in the background when the editor needs them and the picker
		/// has not loaded them yet.
		private void StartTemplatesQuietly()
		{
			// Set before the request, so redraws while it runs, and after it fails, do not start
			// another. A success clears it again.
			templatesFailed = true;
			Config config = this.config;
			new Thread(() =>
			{
				List<Template> loaded = null;
				try { loaded = HubClient.Templates(config); }
				catch (WebException) { /* the field shown is still all that is known */ }
				if (loaded == null) return;
				Dispatcher.Invoke(() =>
				{
					templates = loaded;
					templatesFailed = false;
					if (editing != null) Refresh();
				});
			}) { IsBackground = true }.Start();
		}

		/// Connecting a service that cannot end an alert itself: the steps in
		/// order, each with its own sentence and the address worth keeping apart from them.
		private UIElement ConnectSteps(List<(IDictionary<string, object> Words, string Address)> steps)
		{
			StackPanel box = new StackPanel();
			box.Children.Add(Heading(Say.Text("connect_steps")));
			StackPanel list = new StackPanel();
			// Steps are numbered from 1; the first row sits closer to the heading than the others
			// sit to each other.
			for (int i = 0; i < steps.Count; i++)
			{
				(IDictionary<string, object> words, string address) = steps[i];
				Grid row = new Grid { Margin = new Thickness(0, i == 0 ? 4 : 12, 0, 0) };
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				row.ColumnDefinitions.Add(new ColumnDefinition());
				Border dot = new Border
				{
					Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Background = Look.Amber,
					VerticalAlignment = VerticalAlignment.Top,
					Child = new TextBlock { Text = Say.Digits((i + 1).ToString(CultureInfo.InvariantCulture)), FontFamily = Look.Body, FontWeight = FontWeights.Bold, FontSize = 12, Foreground = Look.Ink, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
				};
				row.Children.Add(dot);
				StackPanel column = new StackPanel { Margin = new Thickness(10, 2, 0, 0) };
				TextBlock line = Start(Say.Pick(words), 13, Look.Paper);
				line.TextWrapping = TextWrapping.Wrap;
				column.Children.Add(line);
				if (address != null)
				{
					// An address gets a copyable well of its own, without a caption, which
					// Copyable wraps in a fixed-width face.
					UIElement bit = Copyable("", address);
					Border well = new Border { Background = Look.Spruce, CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 6, 6, 6), Margin = new Thickness(0, 6, 0, 0), Child = bit };
					column.Children.Add(well);
				}
				Grid.SetColumn(column, 1);
				row.Children.Add(column);
				list.Children.Add(row);
			}
			box.Children.Add(Group(list));
			box.Margin = new Thickness(0, 0, 0, 14);
			return box;
		}

		/// The sounds a service can ring with, laid out like the phone's list:
		/// one for each family, a few wild ones behind a single "more", the person's
		/// own sounds in their own group below.
		private UIElement SoundList(Service service)
		{
			StackPanel list = new StackPanel();
			// The sound in use for this style; the radio below marks the matching row.
			Sounds.Sound chosen = Sounds.Pick(service.Style, service.Sound);
			bool notify = service.Style == "notify";
			string own = notify ? ownNotify : ownRing;
			Sounds.Sound[] all = Sounds.List(service.Style);
			// shown is the number of sounds always listed; the ones from that index on sit behind
			// the toggle.
			int shown = Sounds.OwnCount(service.Style);
			// The rest stay out of the way until asked for - or until one of them is the
			// one sitting here, which would otherwise be a sound with no place in the list.
			bool showAll = moreSounds || Array.FindIndex(all, s => s.Id == chosen.Id) >= shown;
			for (int i = 0; i < all.Length; i++)
			{
				Sounds.Sound sound = all[i];
				// The toggle goes where the hidden sounds begin; when they are folded, the loop
				// stops there.
				if (i == shown)
				{
					list.Children.Add(new Border { Height = 1, Background = Look.MossLight, Margin = new Thickness(34, 0, 0, 0) });
					Button toggle = Look.Pill(Say.Text(showAll ? "sounds_fewer" : "sounds_more") + (showAll ? "  ▴" : "  ▾"), Brushes.Transparent, Look.Amber,
						() => { moreSounds = !showAll; Refresh(); }, 40);
					list.Children.Add(toggle);
					if (!showAll) break;
					TextBlock google = Look.Label(Say.Text("sounds_google"), 11, Look.Mist, false, false);
					google.Margin = new Thickness(0, 0, 0, 4);
					list.Children.Add(google);
				}
				else if (i > 0)
				{
					list.Children.Add(new Border { Height = 1, Background = Look.MossLight, Margin = new Thickness(34, 0, 0, 0) });
				}
				// Each row keeps its own sound, so play and pick use that row's file.
				Action play = () => Sounds.Once(Sounds.File(sound));
				// A filled tick marks the chosen built-in sound when no own sound is set. When an
				// own sound is set, the built-in it replaces gets only a ring.
				list.Children.Add(SoundRow(sound.Name, null, own == null && sound.Id == chosen.Id, own != null && sound.Id == chosen.Id, false, () =>
				{
					service.Sound = sound.Id;
					play();
					Refresh();
				}, PlayButton(play)));
			}
			list.Children.Add(new Border { Height = 6, Background = Look.Spruce, Margin = new Thickness(-14, 4, -14, 4) });
			StackPanel ownRow = new StackPanel { Orientation = Orientation.Horizontal };
			if (own != null)
			{
				// With an own sound set, the row offers play and remove; remove only clears the
				// pending path, which takes effect at Save.
				ownRow.Children.Add(PlayButton(() => Sounds.Once(own)));
				Button remove = RoundButton("M 0,0 L 9,9 M 9,0 L 0,9", false, Look.Mist, Say.Text("sound_own_remove"), () =>
				{
					if (notify) ownNotify = null; else ownRing = null;
					Refresh();
				}, 0, 36);
				remove.Margin = new Thickness(6, 0, 0, 0);
				ownRow.Children.Add(remove);
			}
			// The own-sound row shows its file name and which built-in sound it replaces only
			// here, or an invitation when none is set.
			list.Children.Add(SoundRow(own == null ? Say.Text("sound_own") : Sounds.Shown(own), own == null ? Say.Text("sound_own_note") : Say.Format("sound_own_only_here", chosen.Name),
				own != null, false, true, () =>
				{
					OpenFileDialog pick = new OpenFileDialog { Filter = Say.Text("sound_files") + "|*.wav;*.mp3;*.wma;*.m4a;*.aac" };
					if (pick.ShowDialog(this) != true) return;
					try
					{
						// The kept path becomes this family's pending own sound and is played
						// once.
						string kept = Sounds.Keep(pick.FileName);
						if (notify) ownNotify = kept; else ownRing = kept;
						Sounds.Once(kept);
					}
					catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { notice = e.Message; }
					Refresh();
				}, ownRow));
			return Group(list);
		}

		/// A round button that draws an icon rather than a word, so it is said to a reader instead.
		private static Button PlayButton(Action play)
		{
			// A filled triangle, moved two units right inside the circle.
			return RoundButton("M 1,0 L 11,6.5 L 1,13 Z", true, Look.Paper, Say.Text("sound_play"), play, 2);
		}

		/// A round button drawn from a path rather than from text. The word in its ToolTip is
		/// what is said aloud, because an icon alone says nothing to somebody who cannot see it.
		private static Button RoundButton(string shape, bool filled, Brush ink, string tip, Action click, double nudge = 0, double size = 36)
		{
			// The template is a rounded border around a presenter; hovering dims it to 80%.
			ControlTemplate template = new ControlTemplate(typeof(Button));
			FrameworkElementFactory frame = new FrameworkElementFactory(typeof(Border), "face");
			frame.SetValue(Border.CornerRadiusProperty, new CornerRadius(size / 2));
			frame.SetValue(Border.BackgroundProperty, Look.MossLight);
			FrameworkElementFactory presented = new FrameworkElementFactory(typeof(ContentPresenter));
			presented.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
			presented.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
			frame.AppendChild(presented);
			template.VisualTree = frame;
			Trigger hover = new Trigger { Property = IsMouseOverProperty, Value = true };
			hover.Setters.Add(new Setter(OpacityProperty, 0.8, "face"));
			template.Triggers.Add(hover);
			Path glyph = new Path
			{
				Data = Geometry.Parse(shape), FlowDirection = FlowDirection.LeftToRight,
				Margin = new Thickness(nudge, 0, 0, 0),
				Fill = filled ? ink : null, Stroke = filled ? null : ink,
				StrokeThickness = filled ? 0 : 1.8,
				StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round
			};
			// Left to right, so a glyph is never mirrored in right-to-left text. Not focusable,
			// and named for screen readers through AutomationProperties.
			Button button = new Button { Template = template, Width = size, Height = size, Cursor = Cursors.Hand, Focusable = false, Content = glyph, ToolTip = tip,
				FlowDirection = FlowDirection.LeftToRight };
			AutomationProperties.SetName(button, tip);
			button.Click += (_, __) => click();
			return button;
		}

		/// A sound row: the radio shows the choice and a click on the row picks it. `own`
		/// marks the row for the person's own sound.
		private static UIElement SoundRow(string title, string note, bool picked, bool marked, bool own, Action pick, UIElement end)
		{
			Border radio = new Border
			{
				Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
				VerticalAlignment = VerticalAlignment.Center,
				Background = picked ? Look.Amber : Brushes.Transparent,
				BorderBrush = picked || marked ? Look.Amber : Look.Mist,
				BorderThickness = new Thickness(picked ? 0 : marked ? 2 : 1.5),
				Opacity = picked || marked ? 1 : 0.6,
				Child = picked ? Start("✓", 12, Look.Ink, true) : own ? Start("♪", 11, Look.Mist) : null
			};
			if (radio.Child is TextBlock glyph) { glyph.HorizontalAlignment = HorizontalAlignment.Center; glyph.VerticalAlignment = VerticalAlignment.Center; }
			// The transparent background lets clicks on empty parts of the row hit the grid; with
			// a null background, WPF hit testing would pass them through.
			Grid grid = new Grid { Background = Brushes.Transparent, Cursor = Cursors.Hand, MinHeight = 48 };
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grid.ColumnDefinitions.Add(new ColumnDefinition());
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grid.Children.Add(radio);
			StackPanel text = new StackPanel { Margin = new Thickness(14, 6, 10, 6), VerticalAlignment = VerticalAlignment.Center };
			text.Children.Add(Start(title, 14, Look.Paper, picked));
			if (!string.IsNullOrEmpty(note))
			{
				TextBlock words = Start(note, 11, Look.Mist);
				words.TextWrapping = TextWrapping.Wrap;
				words.TextTrimming = TextTrimming.None;
				text.Children.Add(words);
			}
			Grid.SetColumn(text, 1);
			grid.Children.Add(text);
			if (end != null)
			{
				((FrameworkElement)end).VerticalAlignment = VerticalAlignment.Center;
				Grid.SetColumn(end, 2);
				grid.Children.Add(end);
			}
			// A click on the play button must not also choose; nothing else sits on the row.
			grid.MouseLeftButtonUp += (_, e) => { if (e.OriginalSource is DependencyObject hit && FindButton(hit) != null) return; pick(); };
			return grid;
		}

		private static Button FindButton(DependencyObject from)
		{
			// Walks up visual parents, and uses logical parents for elements that are not visuals,
			// such as text runs inside a TextBlock.
			for (DependencyObject at = from; at != null; at = at is Visual ? VisualTreeHelper.GetParent(at) : LogicalTreeHelper.GetParent(at))
				if (at is Button b) return b;
			return null;
		}

		/// A group of rows in the Android lists' shape: a moss panel, rows inside it.
		private static Border Group(UIElement child)
		{
			return new Border { Background = Look.Moss, CornerRadius = new CornerRadius(14), Padding = new Thickness(14, 6, 14, 14), Child = child };
		}

		private static void Text(StackPanel stack, string caption, string value, Action<string> changed, bool ltr = false)
		{
			// Each keystroke goes straight into the service through changed; there is no
			// validation here.
			TextBox box = Field(stack, caption, new TextBox { Text = value ?? "" });
			if (ltr) box.FlowDirection = FlowDirection.LeftToRight;
			box.Background = Look.Spruce;
			// Background is set again here because Field first sets moss.
			box.TextChanged += (_, __) => changed(box.Text);
		}

		/// One setting, with its note and - for a key - the name it was saved under, always left to right.
		private void Setting(StackPanel box, Service service, FormField field)
		{
			if (field.Type == "choice")
			{
				box.Children.Add(Caption(Say.Pick(field.Label)));
				WrapPanel line = new WrapPanel();
				foreach ((string value, IDictionary<string, object> words) in field.Options)
				{
					// An option is selected when the service's value at field.To equals it; a
					// click writes the value and redraws.
					bool on = service.Get(field.To) == value;
					Button only = Look.Pill(Say.Pick(words), on ? Look.Amber : Look.Spruce, on ? Look.Ink : Look.Paper,
						() => { service.Set(field.To, value); Refresh(); }, 34);
					only.Margin = new Thickness(0, 0, 6, 6);
					line.Children.Add(only);
				}
				box.Children.Add(line);
			}
			else if (field.Secret)
			{
				// The key name after the 8-character "secrets." prefix: "secrets.token" gives
				// "token".
				string called = field.To.Substring(8);
				string kept = service.Secrets.TryGetValue(called, out string value) ? value : null;
				// "optional" is left off when the field is required or a key is already stored.
				PasswordBox secret = (PasswordBox)Field(box, Say.Pick(field.Label) + (field.Required || kept != null ? "" : Say.Text("optional")), new PasswordBox { Password = service.Get(field.To) });
				secret.FlowDirection = FlowDirection.LeftToRight;
				secret.Background = Look.Spruce;
				secret.PasswordChanged += (_, __) => service.Set(field.To, secret.Password);
				if (kept != null)
				{
					TextBlock note = Start(Say.Format("key_saved", "\u2066" + kept + "\u2069"), 11, Look.Mist);
					note.Margin = new Thickness(2, 4, 2, 0);
					box.Children.Add(note);
					// Returns early, so a field with a stored key shows the saved-key note in
					// place of its own note.
					return;
				}
			}
			else
			{
				Text(box, Say.Pick(field.Label) + (field.Required ? "" : Say.Text("optional")),
					service.Get(field.To), v => service.Set(field.To, v),
					field.Type == "url" || field.Type == "number" || field.To.StartsWith("target.host", StringComparison.Ordinal));
			}
			if (field.Note != null)
			{
				TextBlock note = Start(Say.Pick(field.Note), 11, Look.Mist);
				note.TextWrapping = TextWrapping.Wrap;
				note.Margin = new Thickness(2, 4, 2, 0);
				box.Children.Add(note);
			}
		}

		private UIElement Copyable(string caption, string value)
		{
			Grid row = new Grid { ColumnDefinitions = { new ColumnDefinition() } };
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			StackPanel words = new StackPanel();
			if (caption.Length > 0) words.Children.Add(Start(caption, 11, Look.Mist));
			TextBlock text = Start(value, 12, Look.Paper);
			if (caption.Length == 0)
			{
				// An address without a caption wraps, in a fixed-width face.
				text.TextWrapping = TextWrapping.Wrap;
				text.FontFamily = new FontFamily("Consolas");
			}
			text.FlowDirection = FlowDirection.LeftToRight;
			// The text stays left to right, but in right-to-left layouts it is aligned to the
			// right edge.
			text.TextAlignment = Say.Rtl ? TextAlignment.Right : TextAlignment.Left;
			words.Children.Add(text);
			row.Children.Add(words);
			// Declared first so the click handler can reach its own button. The cast requires
			// Look.Pill's content to be a TextBlock.
			Button copy = null;
			copy = Look.Pill(Say.Text("copy"), Look.MossLight, Look.Paper, () =>
			{
				// If the clipboard is busy, the ExternalException returns early, so the label
				// keeps saying "copy".
				try { Clipboard.SetText(value); }
				catch (ExternalException) { /* the app that holds it refused for a moment; try again */ return; }
				((TextBlock)copy.Content).Text = Say.Text("copied");
			}, 32);
			copy.Margin = new Thickness(10, 0, 0, 0);
			copy.VerticalAlignment = VerticalAlignment.Center;
			Grid.SetColumn(copy, 1);
			row.Children.Add(copy);
			return row;
		}

		/// Save, remembering anything the editor's sound pickers did.
		private void Save()
		{
			Save(null);
		}

		private void Save(Action<Service> then)
		{
			Sounds.StopPreview();
			// The copy being edited now; the hub's answer is applied only if it is still on
			// screen.
			Service service = editing;
			notice = null;
			new Thread(() =>
			{
				Service saved = null;
				string problem = null;
				bool full = false;
				try { saved = HubClient.Save(config, service); }
				catch (WebException e)
				{
					// HTTP 402 means the service limit was reached. Without a pay offer, the beta
					// wording names the limit, 3 when the account or its limit is unknown.
					full = HubClient.Status(e) == 402;
					problem = full
						? (account?.ShowPay != true ? Say.Format("limit_beta", Say.Digits((account?.Limit ?? 3).ToString(CultureInfo.InvariantCulture))) : Say.Text("limit_reached"))
						: HubClient.Reason(e) ?? Say.Text("pair_offline");
				}
				Dispatcher.Invoke(() =>
				{
					// Dropped if the editor was closed or moved to another copy meanwhile.
					if (editing != service) return;
					limitHit = full;
					if (saved != null)
					{
						// Own sounds are stored under saved.Id, because a new service only gets
						// its id from the hub's answer. A null path removes that key from the
						// config.
						foreach ((string family, string path) in new[] { ("call", ownRing), ("notify", ownNotify) })
						{
							if (path != null) config.Own[Sounds.OwnKey(saved.Id, family)] = path;
							else config.Own.Remove(Sounds.OwnKey(saved.Id, family));
						}
						save(config);
						bool wasNew = service.Id == 0;
						// Open takes the hub's copy and resets the editor state, including notice,
						// so notice is set after it.
						Open(saved);
						// "saved_connect" is shown for a new service with setup steps, unless it
						// is an API service that already holds keys.
						notice = wasNew && saved.Setup.Count > 0 && !(saved.Kind == "api" && saved.Secrets.Count > 0) ? Say.Text("saved_connect") : Say.Text("saved");
						// SaveAndConnect passes a follow-up here. It gets the fresh copy, so
						// ConnectShop's own check against editing holds.
						if (then != null)
						{
							notice = null;
							then(editing);
						}
					}
					else notice = problem;
					fetched = DateTime.MinValue;
					Refresh();
				});
			}) { IsBackground = true }.Start();
		}

		private void Delete()
		{
			// The first click only arms the button.
			if (!deleting)
			{
				deleting = true;
				Refresh();
				return;
			}
			// The id is taken now; on success Close drops the editor and forces a fresh fetch.
			long id = editing.Id;
			new Thread(() =>
			{
				bool ok = true;
				try { HubClient.Delete(config, id); }
				catch (WebException) { ok = false; }
				Dispatcher.Invoke(() =>
				{
					if (ok) Close(); else { notice = Say.Text("pair_offline"); Refresh(); }
				});
			}) { IsBackground = true }.Start();
		}

		/// The ring style a card rings with, shown on its corner.
		private static UIElement Tag(string style)
		{
			// Call is leaf, alarm is amber, and anything else is mist, which is the notification
			// style.
			Brush brush = style == "call" ? Look.Leaf : style == "alarm" ? Look.Amber : Look.Mist;
			Color c = ((SolidColorBrush)brush).Color;
			Grid mark = new Grid { VerticalAlignment = VerticalAlignment.Center, Height = 24 };
			// A shallow tag shape to sit behind it.
			mark.Children.Add(new Path
			{
				Data = Geometry.Parse("M5,0.5 L80,0.5 L91,13 L80,25.5 L5,25.5 Q0.5,25.5 0.5,21 L0.5,5 Q0.5,0.5 5,0.5 Z"),
				Stretch = Stretch.Fill,
				Fill = new SolidColorBrush(Color.FromArgb(36, c.R, c.G, c.B)),
				Stroke = new SolidColorBrush(Color.FromArgb(140, c.R, c.G, c.B)), StrokeThickness = 1
			});
			// The corner glyphs, left to right: a handset for a call, the alarm
			// for an alarm, the message square for a notification, then the style's name.
			StackPanel stack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(9, 0, 22, 0), VerticalAlignment = VerticalAlignment.Center };
			string glyph = style == "call"
				? Icons.Call
				: style == "alarm"
				? Icons.Alarm
				: Icons.Chat;
			stack.Children.Add(new Path
			{
				Data = Geometry.Parse(glyph), Fill = brush,
				Width = 13, Height = 13, Stretch = Stretch.Uniform,
				Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center
			});
			stack.Children.Add(new TextBlock { Text = Say.Text(style == "call" ? "mode_call" : style == "alarm" ? "mode_alarm" : "mode_notify"),
				FontFamily = Look.Body, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = brush,
				VerticalAlignment = VerticalAlignment.Center });
			mark.Children.Add(stack);
			mark.Children.Add(new Ellipse
			{
				Width = 6, Height = 6, Stroke = brush, StrokeThickness = 1.5,
				HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 0, 8, 0)
			});
			return mark;
		}

		/// The alerts already answered - kept on the hub, so they are still here after
		/// a restart. One that can still be delivered offers that from here.
		private UIElement History()
		{
			StackPanel rows = new StackPanel();
			for (int i = 0; i < recent.Count; i++)
			{
				Alert alert = recent[i];
				// Separators start at 56 units, past the 36-unit face, so they line up under the
				// text.
				if (i > 0) rows.Children.Add(new Border { Height = 1, Background = Look.MossLight, Margin = new Thickness(56, 0, 4, 0) });
				TextBlock time = alert.Created.HasValue ? Look.Label(Say.Clock(alert.Created.Value), 12, Look.Mist, false, false) : null;
				if (time != null) time.VerticalAlignment = VerticalAlignment.Center;
				UIElement end = time;
				// An alert that can still be delivered shows a deliver pill in place of its time.
				if (alert.CanDeliver)
				{
					Alert shown = alert;
					Button send = Look.Pill(Say.Text("deliver"), Look.MossLight, Look.Amber, () => Deliver(shown), 30);
					send.VerticalAlignment = VerticalAlignment.Center;
					end = send;
				}
				// Unlike Card, the second line here is the source alone.
				Grid row = Row(new ServiceFace(alert.Source, alert.Key == "down", IconOf(alert)), alert.Heading, alert.Source, Look.Mist, end, 36);
				row.Margin = new Thickness(0, 9, 0, 9);
				rows.Children.Add(row);
			}
			return new Border
			{
				Background = Look.Moss, CornerRadius = new CornerRadius(14), Padding = new Thickness(14, 2, 14, 2),
				Child = rows
			};
		}

		/// Opens the delivery box for one event from the hub's copy.
		private void Deliver(Alert alert)
		{
			// ShowDialog blocks until the box closes. Only a delivery that succeeded clears
			// fetched and asks for the list again.
			DeliverWindow dialog = new DeliverWindow(this, config, alert.Id, null);
			dialog.ShowDialog();
			if (!dialog.Delivered) return;
			// The list caches itself for a while; this asks for it afresh.
			fetched = DateTime.MinValue;
			Fetch();
		}

		private UIElement Card(Alert alert)
		{
			bool ringing = alert.State == "ringing";
			StackPanel stack = new StackPanel();
			// A snoozed alert with a next ring time shows "back at" that time; any other shows
			// "waiting".
			string waiting = alert.State == "snoozed" && alert.NextRing.HasValue ? Say.Format("back_at", Say.Clock(alert.NextRing.Value)) : Say.Text("waiting");
			stack.Children.Add(Row(new ServiceFace(alert.Source, alert.Key == "down", IconOf(alert)), alert.Heading, Say.Format("line", alert.Source, waiting), ringing ? Look.Amber : Look.Mist, null, 44));
			if (!string.IsNullOrEmpty(alert.Body))
			{
				TextBlock body = Look.Label(alert.Body, 13, Look.Mist, false, false);
				body.TextAlignment = TextAlignment.Left;
				body.Margin = new Thickness(0, 8, 0, 0);
				stack.Children.Add(body);
			}
			// Left to right in every language, so done is always first and snooze second.
			Grid actions = new Grid { FlowDirection = FlowDirection.LeftToRight, Margin = new Thickness(0, 12, 0, 0) };
			actions.ColumnDefinitions.Add(new ColumnDefinition());
			Button done = Look.Pill(alert.Done, Look.Leaf, Look.Ink, () => answer(alert, "done"), 44);
			actions.Children.Add(done);
			// Snooze appears only on a ringing alarm that allows a snooze length above zero.
			if (ringing && alert.SnoozeMinutes > 0 && alert.Style == "alarm")
			{
				actions.ColumnDefinitions.Add(new ColumnDefinition());
				Button snooze = Look.Pill(alert.Later, Look.Spruce, Look.Paper, () => answer(alert, "snooze"), 44);
				snooze.Margin = new Thickness(8, 0, 0, 0);
				Grid.SetColumn(snooze, 1);
				actions.Children.Add(snooze);
			}
			stack.Children.Add(actions);
			return new Border
			{
				Background = ringing ? Look.MossLight : Look.Moss, CornerRadius = new CornerRadius(14),
				Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 8), Child = stack
			};
		}

		private UIElement Settings()
		{
			StackPanel page = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
			// Reset on every render and set again only when the pairing-code card is drawn, so
			// Tick never writes into a detached label.
			countdown = null;
			if (!config.Ready)
			{
				if (pairInstead)
				{
					Button backToSignIn = Look.Pill(Say.Text("sign_in"), Look.Spruce, Look.Amber, () => { pairInstead = false; problem = null; Refresh(); }, 32);
					backToSignIn.Margin = new Thickness(0, 0, 0, 6);
					page.Children.Add(backToSignIn);
					TextBox code = Field(page, Say.Text("pair_code"), new TextBox { FlowDirection = FlowDirection.LeftToRight, MaxLength = 6, FontSize = 24, TextAlignment = TextAlignment.Center });
					code.Height = 52;
					TextBlock hint = Look.Label(problem ?? Say.Text("pair_hint"), 12, problem != null ? Look.Coral : Look.Mist, false, false);
					hint.Margin = new Thickness(0, 8, 0, 0);
					page.Children.Add(hint);
					Button join = Look.Pill(Say.Text("join"), Look.Amber, Look.Ink, () => Join(code.Text), 46);
					join.Margin = new Thickness(0, 12, 0, 8);
					page.Children.Add(join);
				}
				else
				{
					SignIn(page);
				}
			}
			if (config.Ready)
			{
				page.Children.Add(AccountCard());
			}
			if (config.Ready)
			{
				if (pairCode == null)
				{
					Button pair = Look.Pill(Say.Text("add_device"), Look.MossLight, Look.Paper, StartPair, 42);
					pair.Margin = new Thickness(0, 4, 0, 8);
					page.Children.Add(pair);
					if (problem != null) page.Children.Add(Look.Label(problem, 12, Look.Coral, false, false));
				}
				else
				{
					StackPanel card = new StackPanel();
					// The code is split after three characters for reading, so "123456" shows as
					// "123 456".
					TextBlock digits = Look.Label(Say.Digits(pairCode.Substring(0, 3) + " " + pairCode.Substring(3)), 34, Look.Amber, false, true);
					digits.FlowDirection = FlowDirection.LeftToRight;
					card.Children.Add(digits);
					countdown = Look.Label("", 13, Look.Paper, false, false);
					card.Children.Add(countdown);
					TextBlock hint = Look.Label(Say.Text("add_device_note"), 12, Look.Mist, false, false);
					hint.Margin = new Thickness(0, 6, 0, 0);
					card.Children.Add(hint);
					page.Children.Add(new Border { Background = Look.Moss, CornerRadius = new CornerRadius(18), Padding = new Thickness(16), Margin = new Thickness(0, 4, 0, 8), Child = card });
				}
			}
			Button server = Look.Pill(Say.Text("server_settings") + (advanced ? "  ▴" : "  ▾"), Look.Spruce, Look.Mist, () => { advanced = !advanced; Refresh(); }, 32);
			page.Children.Add(server);
			if (advanced)
			{
				TextBox url = Field(page, Say.Text("server_url"), new TextBox { Text = config.Url, FlowDirection = FlowDirection.LeftToRight });
				PasswordBox key = Field(page, Say.Text("server_key"), new PasswordBox { Password = config.Token, FlowDirection = FlowDirection.LeftToRight });
				Button connect = Look.Pill(Say.Text("connect"), Look.MossLight, Look.Paper, () =>
				{
					config.Url = url.Text.Trim().TrimEnd('/');
					config.Token = key.Password.Trim();
					save(config);
				}, 42);
				connect.Margin = new Thickness(0, 10, 0, 6);
				page.Children.Add(connect);
			}
			if (!config.Ready)
			{
				// The language can be changed before signing in.
				page.Children.Add(Languages());
				return page;
			}
			page.Children.Add(Caption(Say.Text("volume")));
			Slider volume = new Slider { Minimum = 0, Maximum = 100, Value = config.Volume, IsMoveToPointEnabled = true };
			volume.ValueChanged += (_, e) =>
			{
				// Volume changes take effect while dragging.
				config.Volume = (int)e.NewValue;
				Sounds.SetVolume(config.Volume);
			};
			// The config is saved on mouse release or key release rather than on every value
			// change.
			volume.PreviewMouseUp += (_, __) => save(config);
			volume.KeyUp += (_, __) => save(config);
			page.Children.Add(volume);
			page.Children.Add(Caption(Say.Text("widget")));
			page.Children.Add(WidgetOption());
			page.Children.Add(Caption(Say.Text("alert_look")));
			if (config.Widget)
			{
				TextBlock note = Look.Label(Say.Text("look_with_widget"), 12, Look.Amber, false, false);
				note.Margin = new Thickness(0, 0, 0, 8);
				page.Children.Add(note);
			}
			// The four alert looks, in this fixed order.
			foreach (string shape in new[] { "island", "corner", "top", "mini" })
			{
				page.Children.Add(LookOption(shape));
			}
			TextBlock hotkeys = Look.Label(Say.Text("hotkeys_note"), 12, Look.Mist, false, false);
			hotkeys.Margin = new Thickness(0, 4, 0, 0);
			page.Children.Add(hotkeys);
			page.Children.Add(Caption(Say.Text("test_alert")));
			Grid grid = new Grid();
			(string style, int column)[] buttons = { ("call", 0), ("alarm", 1), ("notify", 2) };
			foreach ((string style, int column) in buttons)
			{
				grid.ColumnDefinitions.Add(new ColumnDefinition());
				// A null service tests the style with no service settings.
				Button tested = Look.Pill(Say.Text("mode_" + style), Look.MossLight, Look.Paper, () => test(style, null), 38);
				tested.Margin = new Thickness(column == 0 ? 0 : 8, 0, 0, 0);
				Grid.SetColumn(tested, column);
				grid.Children.Add(tested);
			}
			page.Children.Add(grid);
			TextBlock testNote = Look.Label(Say.Text("test_alert_note"), 12, Look.Mist, false, false);
			testNote.Margin = new Thickness(0, 6, 0, 0);
			page.Children.Add(testNote);
			page.Children.Add(Languages());
			Button licences = Look.Pill(Say.Text("licences"), Brushes.Transparent, Look.Mist, ShowLicences, 34);
			licences.Margin = new Thickness(0, 14, 0, 0);
			licences.HorizontalAlignment = HorizontalAlignment.Center;
			page.Children.Add(licences);
			return page;
		}

		/// Shows the embedded licence file in a window of its own.
		private void ShowLicences()
		{
			string text;
			// Reads the text embedded in the assembly under the name "LICENSES.txt".
			using (Stream stream = typeof(HomeWindow).Assembly.GetManifestResourceStream("LICENSES.txt"))
			using (StreamReader reader = new StreamReader(stream)) { text = reader.ReadToEnd(); }
			// Copyable, but not editable: chosen with the pointer or the keys, like any text on the page.
			TextBox box = new TextBox { Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0),
				FontSize = 12, Background = Look.Ink, Foreground = Look.Mist, Padding = new Thickness(16), FlowDirection = FlowDirection.LeftToRight,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
			// Opened without blocking, owned by this window and centred on it.
			new Window { Title = Say.Text("licences"), Width = 620, Height = 640, Content = box, Background = Look.Ink,
				Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner }.Show();
		}

		private UIElement Languages()
		{
			StackPanel lang = new StackPanel();
			lang.Children.Add(Caption(Say.Text("language")));
			Grid two = new Grid();
			two.ColumnDefinitions.Add(new ColumnDefinition());
			two.ColumnDefinitions.Add(new ColumnDefinition());
			(string code, string label, int column)[] languages = { ("fa", "فارسی", 0), ("en", "English", 1) };
			foreach ((string code, string label, int column) in languages)
			{
				bool on = config.Language == code;
				Button pick = Look.Pill(label, on ? Look.Amber : Look.MossLight, on ? Look.Ink : Look.Paper, () =>
				{
					// Both the config and Say are switched. The redraw then also sets
					// FlowDirection again from Say.Rtl.
					config.Language = code;
					Say.Language = code;
					save(config);
					Refresh();
				}, 38);
				pick.Margin = new Thickness(column == 0 ? 0 : 8, 0, 0, 0);
				Grid.SetColumn(pick, column);
				two.Children.Add(pick);
			}
			lang.Children.Add(two);
			return lang;
		}

		/// The widget option: a small bird on a perch, the name and note, and a switch.
		private UIElement WidgetOption()
		{
			bool on = config.Widget;
			Grid grid = new Grid();
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grid.ColumnDefinitions.Add(new ColumnDefinition());
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

			// The bird's mood doubles as an on/off hint: Worried when the widget is on, Awake when it
			// is off.
			Creature bird = new Creature(on ? Mood.Worried : Mood.Awake, Look.MossLight) { Width = 64, Height = 56, VerticalAlignment = VerticalAlignment.Center };
			grid.Children.Add(bird);

			StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 8, 0) };
			TextBlock words = Look.Label(Say.Text("widget_name"), 14, Look.Paper, true, false);
			words.TextAlignment = TextAlignment.Left;
			text.Children.Add(words);
			TextBlock note = Look.Label(Say.Text("widget_note"), 12, Look.Mist, false, false);
			note.TextAlignment = TextAlignment.Left;
			text.Children.Add(note);
			Grid.SetColumn(text, 1);
			grid.Children.Add(text);

			Button switchIt = Look.Pill(Say.Text(on ? "widget_off" : "widget_on"), on ? Look.MossLight : Look.Amber, on ? Look.Paper : Look.Ink,
				() =>
				{
					// Flipped, saved and redrawn at once; the switch's own wording comes from the
					// new state.
					config.Widget = !config.Widget;
					save(config);
					Refresh();
				}, 34);
			switchIt.MinWidth = 78;
			switchIt.VerticalAlignment = VerticalAlignment.Center;
			Grid.SetColumn(switchIt, 2);
			grid.Children.Add(switchIt);

			return new Border
			{
				Child = grid, Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 8), CornerRadius = new CornerRadius(14),
				Background = on ? Look.Moss : Look.Deep,
				BorderBrush = on ? Look.Amber : Brushes.Transparent,
				BorderThickness = new Thickness(1.5)
			};
		}

		/// The alert look: each drawn as a small screen with the alert's place
		/// marked on it, its name and note, and a button that shows it.
		private UIElement LookOption(string shape)
		{
			bool on = config.AlertLook == shape;

			Grid picture = new Grid { Width = 76, Height = 46, VerticalAlignment = VerticalAlignment.Center };
			picture.Children.Add(new Border
			{
				CornerRadius = new CornerRadius(6), Background = Look.Ink,
				BorderBrush = Look.MossLight, BorderThickness = new Thickness(1.5),
			});
			Brush bit = on ? Look.Amber : Look.Mist;
			// Each look marks where the alert appears: the corner at the bottom right, the island
			// and the top bar at the top centre, and "mini" as a small bar at the top right.
			if (shape == "corner")
			{
				picture.Children.Add(new Border
				{
					Width = 22, Height = 24, CornerRadius = new CornerRadius(4), Background = bit,
					HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
					Margin = new Thickness(0, 0, 5, 5),
				});
			}
			else if (shape == "island")
			{
				picture.Children.Add(new Border
				{
					Width = 30, Height = 9, CornerRadius = new CornerRadius(0, 0, 5, 5), Background = bit,
					HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
					Margin = new Thickness(0, 1.5, 0, 0),
				});
			}
			else if (shape == "top")
			{
				picture.Children.Add(new Border
				{
					Width = 46, Height = 10, CornerRadius = new CornerRadius(4), Background = bit,
					HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
					Margin = new Thickness(0, 5, 0, 0),
				});
			}
			else
			{
				picture.Children.Add(new Border
				{
					Width = 26, Height = 6, CornerRadius = new CornerRadius(3), Background = bit,
					HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
					Margin = new Thickness(0, 8, 5, 0),
				});
			}
			// The picture stays left to right so the screen is not mirrored.
			picture.FlowDirection = FlowDirection.LeftToRight;

			StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 8, 0) };
			TextBlock words = Look.Label(Say.Text("look_" + shape), 14, Look.Paper, true, false);
			words.TextAlignment = TextAlignment.Left;
			text.Children.Add(words);
			TextBlock note = Look.Label(Say.Text("look_" + shape + "_note"), 12, Look.Mist, false, false);
			note.TextAlignment = TextAlignment.Left;
			text.Children.Add(note);

			// Shows the look without choosing it.
			Button look = Look.Pill(Say.Text("look_preview"), Look.MossLight, Look.Paper, () => preview(shape), 32);
			look.MinWidth = 78;
			look.VerticalAlignment = VerticalAlignment.Center;

			Grid grid = new Grid();
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grid.ColumnDefinitions.Add(new ColumnDefinition());
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grid.Children.Add(picture);
			Grid.SetColumn(text, 1);
			grid.Children.Add(text);
			Grid.SetColumn(look, 2);
			grid.Children.Add(look);

			// A click anywhere on the row but the preview button chooses the look and shows it.
			Border option = new Border
			{
				Child = grid, Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 8), CornerRadius = new CornerRadius(14),
				Background = on ? Look.Moss : Look.Deep,
				BorderBrush = on ? Look.Amber : Brushes.Transparent,
				BorderThickness = new Thickness(1.5),
				Cursor = Cursors.Hand,
			};
			option.MouseLeftButtonUp += (_, e) =>
			{
				// A release inside the preview button only previews; anywhere else on the row, the
				// look is also chosen and saved.
				if (e.OriginalSource is DependencyObject press && IsInside(press, look)) return;
				config.AlertLook = shape;
				save(config);
				Refresh();
				preview(shape);
			};
			return option;
		}

		/// Whether `parent` is on the way up the visual tree from the point hit.
		private static bool IsInside(DependencyObject hit, DependencyObject parent)
		{
			// Walks visual parents only, up from the element that was hit.
			for (DependencyObject at = hit; at != null; at = VisualTreeHelper.GetParent(at)) if (at == parent) return true;
			return false;
		}

		/// Signing in with a phone number and the code sent to it by text, or with a
		/// pairing code instead.
		private void SignIn(StackPanel stack)
		{
			// Without a number there is a phone field; with one, there is the code form with
			// resend and a way back.
			if (phone == null)
			{
				TextBox number = Field(stack, Say.Text("phone"), new TextBox { FlowDirection = FlowDirection.LeftToRight, MaxLength = 16, FontSize = 20, TextAlignment = TextAlignment.Center });
				number.Height = 48;
				// Enter submits, the same as the button.
				number.KeyDown += (_, e) => { if (e.Key == Key.Return) SendCode(number.Text); };
				if (problem != null) stack.Children.Add(Problem(problem));
				Button send = Look.Pill(Say.Text("get_code"), Look.Amber, Look.Ink, () => SendCode(number.Text), 46);
				send.Margin = new Thickness(0, 12, 0, 8);
				stack.Children.Add(send);
			}
			else
			{
				TextBlock sent = Look.Label(Say.Format("code_sent_to", Say.Digits(phone)), 13, Look.Leaf, true, false);
				stack.Children.Add(sent);
				TextBox code = Field(stack, Say.Text("sms_code"), new TextBox { FlowDirection = FlowDirection.LeftToRight, MaxLength = 6, FontSize = 24, TextAlignment = TextAlignment.Center });
				code.Height = 52;
				code.KeyDown += (_, e) => { if (e.Key == Key.Return) CheckCode(code.Text); };
				if (problem != null) stack.Children.Add(Problem(problem));
				Button into = Look.Pill(Say.Text("sign_in"), Look.Amber, Look.Ink, () => CheckCode(code.Text), 46);
				into.Margin = new Thickness(0, 12, 0, 6);
				stack.Children.Add(into);
				Grid again = new Grid();
				again.ColumnDefinitions.Add(new ColumnDefinition());
				again.ColumnDefinitions.Add(new ColumnDefinition());
				// Rounded up like in Tick, so 4.2 s left shows 5.
				int left = (int)Math.Ceiling((resendAt - DateTime.UtcNow).TotalSeconds);
				countdown = null;
				Button resend = Look.Pill(left > 0 ? Say.Format("resend_in", Say.Digits(left.ToString(CultureInfo.InvariantCulture))) : Say.Text("resend"),
					Look.Spruce, left > 0 ? Look.Mist : Look.Amber, () => { if (DateTime.UtcNow >= resendAt) SendCode(phone); }, 34);
				Button different = Look.Pill(Say.Text("change_phone"), Look.Spruce, Look.Mist, () => { phone = null; problem = null; Refresh(); }, 34);
				Grid.SetColumn(different, 1);
				// Kept so that Tick can count down without rebuilding the form.
				resendLabel = (TextBlock)resend.Content;
				again.Children.Add(resend);
				again.Children.Add(different);
				stack.Children.Add(again);
				// The clock runs only while there is still a wait to count.
				if (left > 0)
				{
					clock.Start();
				}
			}
			TextBlock or = Look.Label(Say.Text("or"), 12, Look.Mist, false, false);
			or.Margin = new Thickness(0, 6, 0, 6);
			stack.Children.Add(or);
			Button pairButton = Look.Pill(Say.Text("have_pair_code"), Look.MossLight, Look.Paper, () => { pairInstead = true; problem = null; Refresh(); }, 42);
			pairButton.Margin = new Thickness(0, 0, 0, 8);
			stack.Children.Add(pairButton);
		}

		private static TextBlock Problem(string text)
		{
			TextBlock line = Look.Label(text, 12, Look.Coral, true, false);
			line.TextWrapping = TextWrapping.Wrap;
			line.Margin = new Thickness(0, 8, 0, 0);
			return line;
		}

		/// Sends the code; the same page becomes the code page on success.
		private void SendCode(string typed)
		{
			// The number is trimmed but otherwise sent as it was typed.
			string number = typed.Trim();
			string url = config.Url;
			problem = null;
			new Thread(() =>
			{
				string error = null;
				try { HubClient.StartSignIn(url, number); }
				catch (WebException e)
				{
					int status = HubClient.Status(e);
					// A full beta comes first; then 503 means texts are off, 502 means sending
					// failed, 400 and 429 show the hub's own reason (or that sending failed), and
					// anything else reads as offline.
					error = HubClient.BetaFull(e) ? Say.Text("beta_full")
						: status == 503 ? Say.Text("sms_off")
						: status == 502 ? Say.Text("sms_failed")
						: status == 400 || status == 429 ? HubClient.Reason(e) ?? Say.Text("sms_failed")
						: Say.Text("pair_offline");
				}
				Dispatcher.Invoke(() =>
				{
					if (error == null)
					{
						phone = number;
						// After a successful send, the next resend waits 60 seconds.
						resendAt = DateTime.UtcNow.AddSeconds(60);
					}
					problem = error;
					Refresh();
				});
			}) { IsBackground = true }.Start();
		}

		/// Finishes sign-in; the token arrives like any other pairing, so the app becomes
		/// attached and the warning clears on its own.
		private void CheckCode(string typed)
		{
			// Digits typed in another script are still the code.
			string code = new string(typed.Where(c => char.IsDigit(c)).Select(c => (char)('0' + char.GetNumericValue(c))).ToArray());
			string url = config.Url;
			// The number is captured now, in case the form changes while the request runs.
			string number = phone;
			problem = null;
			new Thread(() =>
			{
				string token = null;
				string error = null;
				try { token = HubClient.FinishSignIn(url, number, code); }
				catch (WebException e) { error = HubClient.BetaFull(e) ? Say.Text("beta_full") : HubClient.Status(e) == 403 ? Say.Text("code_wrong") : HubClient.Reason(e) ?? Say.Text("pair_offline"); }
				Dispatcher.Invoke(() =>
				{
					if (token != null)
					{
						// On success the number is forgotten and the token saved.
						phone = null;
						config.Token = token;
						save(config);
					}
					else problem = error;
					Refresh();
				});
			}) { IsBackground = true }.Start();
		}

		/// Who is signed in and which plan they are on.
		private UIElement AccountCard()
		{
			StackPanel card = new StackPanel();
			// An owner is shown as the hub owner; anyone else by phone number.
			TextBlock who = Look.Label(account == null ? "…" : account.Owner ? Say.Text("hub_owner") : Say.Digits(account.Phone ?? ""), 16, Look.Paper, true, false);
			who.TextAlignment = TextAlignment.Left;
			card.Children.Add(who);
			if (account != null)
			{
				// Owners read unlimited, premium accounts show their end date, and the rest show
				// used against limit, with 3 assumed when no limit is given.
				TextBlock plan = Look.Label(account.Owner ? Say.Text("plan_unlimited")
					: account.Premium ? Say.Format("plan_premium", account.UntilText())
					: Say.Format(account.Beta ? "plan_beta" : "plan_free", Say.Digits(account.Used.ToString(CultureInfo.InvariantCulture)), Say.Digits((account.Limit ?? 3).ToString(CultureInfo.InvariantCulture))), 13,
					account.Premium && !account.Owner ? Look.Amber : Look.Mist, account.Premium, false);
				plan.TextAlignment = TextAlignment.Left;
				plan.Margin = new Thickness(0, 2, 0, 0);
				card.Children.Add(plan);
				if (!account.Premium && account.Limit.HasValue)
				{
					// Capped at 1: with 2 used of 3, the columns get 0.67 and 0.33 stars; with 5
					// of 3, the bar is full and turns coral.
					double filled = Math.Min(1, (double)account.Used / account.Limit.Value);
					Grid bar = new Grid { Height = 6, Margin = new Thickness(0, 10, 0, 0) };
					bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(filled, GridUnitType.Star) });
					bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - filled, GridUnitType.Star) });
					Border on = new Border { Background = filled >= 1 ? Look.Coral : Look.Amber, CornerRadius = new CornerRadius(3) };
					Border off = new Border { Background = Look.MossLight, CornerRadius = new CornerRadius(3) };
					Grid.SetColumn(off, 1);
					bar.Children.Add(off);
					// The filled part is added last, so it draws over the empty track.
					bar.Children.Add(on);
					card.Children.Add(bar);
				}
				if (!account.Owner && !account.Premium)
				{
					TextBlock notice = Look.Label(Say.Text("beta_notice"), 12, Look.Mist, false, false);
					notice.TextWrapping = TextWrapping.Wrap;
					notice.TextAlignment = TextAlignment.Left;
					notice.Margin = new Thickness(0, 10, 0, 0);
					card.Children.Add(notice);
				}
				if (account.ShowPay)
				{
					// Premium accounts are offered a renewal, everyone else a purchase at the
					// account's price.
					Button buy = Look.Pill(account.Premium ? Say.Text("renew_year") : Say.Format("buy_year", PriceText(account.Price)), Look.Amber, Look.Ink, Pay, 42);
					buy.Margin = new Thickness(0, 14, 0, 4);
					card.Children.Add(buy);
					TextBlock note = Look.Label(Say.Text("pay_note"), 11, Look.Mist, false, false);
					note.TextWrapping = TextWrapping.Wrap;
					card.Children.Add(note);
				}
			}
			Button leave = Look.Pill(signingOut ? Say.Text("sign_out_sure") : Say.Text("sign_out"),
				signingOut ? Look.Coral : Look.Spruce, signingOut ? Look.Ink : Look.Mist, SignOut, 32);
			leave.Margin = new Thickness(0, 10, 0, 0);
			card.Children.Add(leave);
			// An unknown account asks the hub; the card redraws when the answer arrives.
			if (account == null)
			{
				LoadAccount();
			}
			return new Border { Background = Look.Moss, CornerRadius = new CornerRadius(18), Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 12), Child = card };
		}

		/// Grouped the way the interface writes the price everywhere,
		/// in the script the family reads.
		private static string PriceText(int tomans)
		{
			// "N0" in the invariant culture groups thousands with commas, so 250000 becomes
			// "250,000". Digits passes through Say.Digits, and in right-to-left text the commas
			// become "٬".
			return Say.Digits(tomans.ToString("N0", CultureInfo.InvariantCulture)).Replace(",", Say.Rtl ? "٬" : ",");
		}

		/// Reads the account in the background; a hub that cannot answer simply leaves
		/// the card waiting.
		private void LoadAccount()
		{
			// Skipped while a request is running or when there is no sign-in to ask with.
			if (loadingAccount || !this.config.Ready) return;
			loadingAccount = true;
			Config config = this.config;
			new Thread(() =>
			{
				Account found = null;
				try { found = HubClient.Account(config); }
				catch (WebException) { /* shown as waiting; the next visit asks again */ }
				Dispatcher.Invoke(() =>
				{
					loadingAccount = false;
					if (found == null) return;
					account = found;
					// Redrawn only when the settings page is what is on screen.
					if (tab == 1 && editing == null && !picking) Refresh();
				});
			}) { IsBackground = true }.Start();
		}

		/// Opens the bank's own page for this purchase; the account only
		/// changes when the bank's word has come home.
		private void Pay()
		{
			// Asks the hub for a payment link and opens it in the browser; a 503 means payment is
			// off.
			Config config = this.config;
			new Thread(() =>
			{
				string link = null;
				string problem = null;
				try { link = HubClient.StartPayment(config); }
				catch (WebException e) { problem = HubClient.Status(e) == 503 ? Say.Text("pay_off") : HubClient.Reason(e) ?? Say.Text("pair_offline"); }
				Dispatcher.Invoke(() =>
				{
					if (link != null)
					{
						try { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); }
						catch (Win32Exception) { /* there is no browser; there is nothing to open */ }
						// Re-read when the window is shown again, in whichever state it returns.
						account = null;
						// No redraw here: the page stays as it is until the account is read again.
						return;
					}
					else if (editing != null) notice = problem;
					else this.problem = problem;
					Refresh();
				});
			}) { IsBackground = true }.Start();
		}

		/// Forgetting the token, after a second click to be sure.
		private void SignOut()
		{
			// The first click only arms the button.
			if (!signingOut) { signingOut = true; Refresh(); return; }
			signingOut = false;
			account = null;
			services = new List<Service>();
			// The hub is told with the old token, before it is forgotten here.
			Config keeping = new Config { Url = config.Url, Token = config.Token };
			// The hub is told on a background thread; its outcome is neither waited for nor shown.
			new Thread(() => HubClient.SignOut(keeping)) { IsBackground = true }.Start();
			// Clearing the token and saving happens at once, whatever the hub answers.
			config.Token = "";
			save(config);
			Refresh();
		}

		private static TextBlock Caption(string text)
		{
			TextBlock caption = Look.Label(text, 12, Look.Mist, false, false);
			caption.TextAlignment = TextAlignment.Left;
			caption.Margin = new Thickness(0, 10, 0, 4);
			return caption;
		}

		private static TControl Field<TControl>(StackPanel stack, string caption, TControl box) where TControl : Control
		{
			stack.Children.Add(Caption(caption));
			// Every field gets the same height and colours; callers that need a taller box set
			// Height after this returns.
			box.Height = 38;
			box.Padding = new Thickness(8, 6, 8, 6);
			box.Background = Look.Moss;
			box.Foreground = Look.Paper;
			box.BorderBrush = Look.MossLight;
			box.FontFamily = Look.Body;
			stack.Children.Add(box);
			return box;
		}
	}
}
