/*
 * Shows a borderless, transparent, topmost window that holds a drawn figure over a blurred halo,
 * whose look SetMood sets from a mood and a colour. A press starts a drag, and the distance moved
 * afterwards decides whether the press raises Clicked or saves the new position to the
 * configuration and raises Moved. A three-second timer asks the shell whether the user is busy, in
 * full screen or presenting, hides the window while so, and shows it again after. Once the native
 * handle exists, the extended style is changed so that the window neither takes focus nor appears
 * in the task switcher.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace SirenDesktop
{
	/// <summary>
	/// The orb, as its floating presence: small, on top of everything, in no
	/// taskbar, never taking the focus, with a halo that lights up in the colour
	/// of what is asking for attention.
	/// </summary>
	public sealed class WidgetWindow : Window
	{
		public const double Size = 104;   // the figure's own art is cropped close to its feet, so the window may hold it closely too

		/// <summary>
		/// Extended-style index and flags: a tool window, and a window that is not activated when
		/// clicked.
		/// </summary>
		const int GWL_EXSTYLE = -20;
		const long WS_EX_TOOLWINDOW = 0x80;
		const long WS_EX_NOACTIVATE = 0x08000000;

		/// <summary>
		/// The shell notification states that count as busy; any other state lets the orb show.
		/// </summary>
		const int QUNS_BUSY = 2;
		const int QUNS_RUNNING_D3D_FULL_SCREEN = 3;
		const int QUNS_PRESENTATION_MODE = 4;

		[DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern IntPtr SetWindowLong(IntPtr hwnd, int index, IntPtr value);
		[DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern IntPtr GetWindowLong(IntPtr hwnd, int index);
		// A 32-bit user32 has no ...Ptr entry points, only these.
		[DllImport("user32.dll", EntryPoint = "SetWindowLongW")] static extern int SetWindowLong32(IntPtr hwnd, int index, int value);
		[DllImport("user32.dll", EntryPoint = "GetWindowLongW")] static extern int GetWindowLong32(IntPtr hwnd, int index);
		/// <summary>
		/// Returns an HRESULT, zero on success.
		/// </summary>
		[DllImport("shell32.dll", EntryPoint = "SHQueryUserNotificationState")] static extern int SHQueryUserNotificationState(out int state);

		readonly Config config;
		readonly Action<Config> save;
		readonly Ellipse halo;
		Brush tone;                       // the colour the halo last went to rest at, for asking whether the mood changed it

		/// <summary>
		/// Polls every three seconds, and is stopped when the window closes.
		/// </summary>
		readonly DispatcherTimer busyCheck = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };

		public WidgetWindow(Config config, Action<Config> save)
		{
			this.config = config;
			this.save = save;
			Title = "Siren widget";
			Width = Height = Size;
			WindowStyle = WindowStyle.None;
			ResizeMode = ResizeMode.NoResize;
			AllowsTransparency = true;
			Background = Brushes.Transparent;
			ShowInTaskbar = false;
			ShowActivated = false;
			Topmost = true;
			Cursor = System.Windows.Input.Cursors.Hand;
			// The extended style can be changed only once the native window exists, hence
			// SourceInitialized; the flags are OR-ed into the style already set.
			SourceInitialized += (_, __) =>
			{
				IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
				if (IntPtr.Size == 8) SetWindowLong(handle, GWL_EXSTYLE, new IntPtr(GetWindowLong(handle, GWL_EXSTYLE).ToInt64() | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW));
				else SetWindowLong32(handle, GWL_EXSTYLE, (int)(GetWindowLong32(handle, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW));
			};
			// Two layers: the blurred halo underneath, and the figure drawn over it.
			halo = new Ellipse { Width = 83.2, Height = 64.48, Opacity = 0, IsHitTestVisible = false,
				VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 6),
				Effect = new BlurEffect { Radius = 22 } };
			var root = new Grid();
			root.Children.Add(halo);
			// stage is a field with an initializer, so it already exists here even though it is
			// declared below the constructor.
			root.Children.Add(stage);
			// A hollow that draws nothing catches nothing, and a click in it is a click
			// for whatever window is behind this one.
			root.Background = new SolidColorBrush(Color.FromArgb(0x01, 0, 0, 0));
			Content = root;
			// The bottom-right corner when there is no saved place; a saved place is
			// kept inside the work area.
			Rect work = SystemParameters.WorkArea;
			// NaN marks a missing saved place: on a work area from 0 to 1920 wide, the default
			// Left is 1920 - 104 - 28 = 1788.
			Left = double.IsNaN(config.WidgetX) ? work.Right - Size - 28 : Clamp(config.WidgetX, work.Left, work.Right - Size);
			Top = double.IsNaN(config.WidgetY) ? work.Bottom - Size - 28 : Clamp(config.WidgetY, work.Top, work.Bottom - Size);
			MouseLeftButtonDown += (_, __) =>
			{
				// Where it was before the press is all that distinguishes a click from
				// a drag.
				pressedAt = new System.Windows.Point(Left, Top);
				// DragMove returns when the button is released, so the position read afterwards is
				// where the drag ended; if the button is already up it throws, and the press is
				// then handled as not moved.
				try { DragMove(); } catch (InvalidOperationException) { }
				// A press that barely moved it is a click, not a drag.
				if (Math.Abs(Left - pressedAt.X) + Math.Abs(Top - pressedAt.Y) < 4) { Clicked?.Invoke(); return; }
				// Only a real move is stored, first in the configuration and then through the save
				// callback.
				config.WidgetX = Left;
				config.WidgetY = Top;
				save(config);
				Moved?.Invoke();
			};
			busyCheck.Tick += (_, __) => StepAsideForFullScreen();
			busyCheck.Start();
			Closed += (_, __) => busyCheck.Stop();
			// The first mood is drawn in the constructor, so the window never shows empty.
			SetMood(Mood.Asleep, null);
		}

		// Where it was pressed, for telling a drag from a click (see above).
		System.Windows.Point pressedAt;
		readonly Grid stage = new Grid();

		/// <summary>A click on the orb, as opposed to a drag.</summary>
		public event Action Clicked;

		/// <summary>The orb was dragged to a new place, which is already saved.</summary>
		public event Action Moved;

		/// <summary>
		/// When low exceeds high, low wins.
		/// </summary>
		static double Clamp(double value, double low, double high) => Math.Max(low, Math.Min(value, high));

		/// <summary>Whether this orb is in the right-hand half of its screen: which
		/// side its menu must open towards to stay on it.</summary>
		public bool OnRight => Left + Size / 2 > SystemParameters.WorkArea.Left + SystemParameters.WorkArea.Width / 2;

		// No mood yet, so that the first one is always drawn.
		Mood mood = (Mood)(-1);

		/// <summary>Draws the figure in this mood, with the halo in this colour,
		/// or without a halo when there is none.</summary>
		public void SetMood(Mood next, Brush colour)
		{
			// Nothing is redrawn when both the mood and the colour are unchanged, which keeps a
			// repeated call from restarting the animations.
			if (next == mood && Equals(colour, tone)) return;
			mood = next;
			tone = colour;
			stage.Children.Clear();
			// The stage is rebuilt with a new figure on every change.
			stage.Children.Add(new Creature(next, Brushes.Transparent, null, colour) { Width = Size, Height = 89.44,
				VerticalAlignment = VerticalAlignment.Bottom });
			var glow = colour as SolidColorBrush;
			// The halo keeps its last fill when the colour is not a solid brush; its opacity, set
			// below, decides whether it shows, and with no colour it is 0.
			if (glow != null) halo.Fill = new SolidColorBrush(glow.Color);
			// The halo breathes while there is a colour, unless the system asks for
			// no animation, in which case it simply shows.
			double settled = colour == null ? 0 : 0.75;
			if (SystemParameters.ClientAreaAnimation && colour != null)
			{
				// Breathing runs from 0.35 to 0.75 and back, 650 ms each way, so one breath takes
				// 1.3 seconds.
				var breath = new DoubleAnimation(0.35, settled, TimeSpan.FromMilliseconds(650)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
				halo.BeginAnimation(UIElement.OpacityProperty, breath);
			}
			else
			{
				// Passing null removes any running animation, so the plain Opacity value takes
				// effect.
				halo.BeginAnimation(UIElement.OpacityProperty, null);
				halo.Opacity = settled;
			}

			// Ringing lifts the figure 14 units and back once, with a fresh transform on each
			// change.
			if (SystemParameters.ClientAreaAnimation && next == Mood.Ringing)
			{
				var shake = new TranslateTransform();
				stage.RenderTransform = shake;
				shake.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -14, TimeSpan.FromMilliseconds(160))
				{ AutoReverse = true, EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
			}
		}

		/// <summary>Yields to a full-screen application, a presentation or a busy
		/// state the way notifications do, and comes back when it ends.</summary>
		void StepAsideForFullScreen()
		{
			// A failed query leaves the window as it is.
			if (SHQueryUserNotificationState(out int state) != 0) return;
			bool busy = state == QUNS_BUSY || state == QUNS_RUNNING_D3D_FULL_SCREEN || state == QUNS_PRESENTATION_MODE;
			// The window is hidden only while busy and shown again once the state clears, so
			// between checks nothing changes.
			if (busy && IsVisible) { Hide(); return; }
			if (!busy && !IsVisible) Show();
		}
	}
}
