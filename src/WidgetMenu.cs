/*
 * Builds a small borderless topmost window that lists one button per given action, placed beside
 * the widget and grown from the corner nearest it. Each button closes the menu before running its
 * action. A 2.5-second timer, started at once, closes the menu; it stops while the pointer is over
 * the menu and restarts when the pointer leaves.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace SirenDesktop
{
	/// <summary>The widget's own menu: one pill per action, opened beside the
	/// orb, closing when an action is chosen or the pointer has been away from
	/// it for a moment.</summary>
	public sealed class WidgetMenu : Window
	{
		const int GWL_EXSTYLE = -20;
		const long WS_EX_TOOLWINDOW = 0x80;
		const long WS_EX_NOACTIVATE = 0x08000000;

		[DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern IntPtr SetWindowLong(IntPtr hwnd, int index, IntPtr value);
		[DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern IntPtr GetWindowLong(IntPtr hwnd, int index);
		// A 32-bit user32 has no ...Ptr entry points, only these.
		[DllImport("user32.dll", EntryPoint = "SetWindowLongW")] static extern int SetWindowLong32(IntPtr hwnd, int index, int value);
		[DllImport("user32.dll", EntryPoint = "GetWindowLongW")] static extern int GetWindowLong32(IntPtr hwnd, int index);

		readonly DispatcherTimer leave = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };

		public WidgetMenu(WidgetWindow widget, (string Text, Action Act)[] items)
		{
			Title = "Siren menu";
			Width = 220;
			// Only the height follows the content; the width stays at 220.
			SizeToContent = SizeToContent.Height;
			WindowStyle = WindowStyle.None;
			ResizeMode = ResizeMode.NoResize;
			AllowsTransparency = true;
			Background = Brushes.Transparent;
			ShowInTaskbar = false;
			ShowActivated = false;
			Topmost = true;
			// The menu follows its own language's direction rather than the host's.
			FlowDirection = Say.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
			// As with the orb, clicking the menu does not activate it, and it stays out of the
			// task switcher, so opening it leaves the focus where it was.
			SourceInitialized += (_, __) =>
			{
				IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
				if (IntPtr.Size == 8) SetWindowLong(handle, GWL_EXSTYLE, new IntPtr(GetWindowLong(handle, GWL_EXSTYLE).ToInt64() | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW));
				else SetWindowLong32(handle, GWL_EXSTYLE, (int)(GetWindowLong32(handle, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW));
			};

			var panel = new StackPanel { Margin = new Thickness(10) };
			// Buttons appear in the order given, each with a gap of 6 below it.
			foreach ((string text, Action act) in items)
			{
				// Each action closes the menu before it runs.
				var item = Look.Pill(text, Look.MossLight, Look.Paper, () => { Close(); act(); }, 38);
				item.Margin = new Thickness(0, 0, 0, 6);
				panel.Children.Add(item);
			}

			var bubble = new Border
			{
				Child = panel,
				Background = Look.Ink,
				CornerRadius = new CornerRadius(18),
				Margin = new Thickness(10),
				BorderBrush = new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF)),
				BorderThickness = new Thickness(1),
				Effect = new DropShadowEffect { BlurRadius = 22, ShadowDepth = 4, Direction = 270, Opacity = 0.45 },
			};
			Content = bubble;

			// Grown from the corner nearest the orb rather than appearing at once;
			// a mirrored menu has its corners the other way round.
			var lift = new ScaleTransform(0.6, 0.6);
			bubble.RenderTransform = lift;
			// Right and mirrored cancel out: with OnRight true and Rtl false the origin is (1, 1),
			// the bottom-right corner; with both true it is (0, 1).
			bubble.RenderTransformOrigin = new Point(widget.OnRight != Say.Rtl ? 1 : 0, 1);
			// Without animation the scale is set to full at once, or the menu would stay at 60
			// percent.
			if (SystemParameters.ClientAreaAnimation)
			{
				var arrive = new ElasticEase { Oscillations = 1, Springiness = 6, EasingMode = EasingMode.EaseOut };
				lift.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(420)) { EasingFunction = arrive });
				lift.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(420)) { EasingFunction = arrive });
			}
			else lift.ScaleX = lift.ScaleY = 1;

			// Beside the orb and on its inner side, kept within the work area.
			Loaded += (_, __) =>
			{
				Rect work = SystemParameters.WorkArea;
				// ActualWidth and ActualHeight are known only after layout, which is why placement
				// waits for Loaded; the 6 lets the menu overlap the orb slightly.
				Left = widget.OnRight ? widget.Left - ActualWidth + 6 : widget.Left + WidgetWindow.Size - 6;
				// The menu's bottom lines up with the orb's bottom, and because Max is applied
				// last, a menu taller than the work area starts at its top.
				Top = Math.Max(work.Top, Math.Min(widget.Top + WidgetWindow.Size - ActualHeight, work.Bottom - ActualHeight));
			};

			MouseEnter += (_, __) => leave.Stop();
			MouseLeave += (_, __) => leave.Start();
			leave.Tick += (_, __) => Close();
			Closed += (_, __) => leave.Stop();
			// Started at once, so a menu the pointer never enters still closes after 2.5 seconds.
			leave.Start();
		}
	}
}
