/*
 * Shows one alert in a borderless, topmost window that never takes focus and stays out of the
 * taskbar, in one of five shapes picked in the constructor: island, bubble, top banner, mini strip
 * or card. Each builder lays out its own face and stores the clock, countdown and note text
 * blocks, which a one-second timer then refreshes through Refresh. Only the island is animated by
 * hand: Go sets spring targets through Aim, Animate attaches OnFrame to the render loop, and each
 * frame steps the springs and redraws the shape and fuse through Draw. Every button, the drag knob
 * and Press report back through the same answer callback, with an action string and snooze
 * minutes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace SirenDesktop
{
    // The window that shows an alert: an island that grows from the top edge of the
    // screen, or a bubble, banner, mini strip or card. A fuse along the island's
    // border burns down toward the deadline.
    public sealed class RingWindow : Window
    {
        // Resting sizes of the island's stages.
        private const double OpenW = 600, OpenH = 100, OpenR = 34, OpenS = 20;
        /// <summary>
        /// Each stage has four values: width, height, corner radius, and an S value passed to
        /// IslandShape.Build; the layout code also uses the S values as margins and font sizes.
        /// </summary>
        private const double PillW = 200, PillH = 38, PillR = 19, PillS = 14;
        private const double FoldW = 220, FoldH = 44, FoldR = 22, FoldS = 12;   // folded
        // The room is fixed, wider than any opening, so the island can grow without
        // ever resizing the window: WPF's Width and Height are whole pixels, and a
        // window that tracked the animation would snap to them and quake.
        private const double IslandRoom = 760, IslandRoomHeight = 170;
        /// <summary>
        /// Halo opacity once the shape has settled open. Draw also derives the shadow from it: 0.7
        /// × 1.2 = 0.84, which is capped at 0.8.
        /// </summary>
        private const double RestingGlow = 0.7;  // the glow at rest; folded it is dimmer
        /// <summary>
        /// Halo opacity once the shape has settled folded, giving 0.4 × 1.2 = 0.48 shadow. PopFrom
        /// also uses this value as the bubble's starting scale.
        /// </summary>
        private const double FoldGlow = 0.4;

        /// <summary>
        /// Index of the extended window style, and the two extended-style bits added in
        /// SourceInitialized.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const long WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;

        /// <summary>
        /// The pointer-sized Get/SetWindowLongPtr entry points. Their IntPtr values carry the
        /// extended style as a long. A 32-bit user32 has only Get/SetWindowLongW.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLong(IntPtr hwnd, int index, IntPtr value);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern IntPtr GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        private static extern int SetWindowLong32(IntPtr hwnd, int index, int value);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        private static extern int GetWindowLong32(IntPtr hwnd, int index);

        /// <summary>
        /// Island stages in order of appearance: Hidden until Loaded, then Pill, then Open, and
        /// between Open and Folded on hover and timeout.
        /// </summary>
        private enum Stage { Hidden, Pill, Open, Folded }
        /// <summary>
        /// Folds the open island after seven seconds without the pointer. Go, the hover handlers
        /// and Closed all stop it.
        /// </summary>
        private readonly DispatcherTimer fold = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };

        /// <summary>
        /// All seven springs, stepped together each frame. The array is filled only in Island, so
        /// the other shapes never use it.
        /// </summary>
        private Spring[] springs;
        /// <summary>
        /// The four shape springs are Bouncy and the three opacity springs (fade for the open face,
        /// small for the folded face, glow for halo and shadow) are Smooth.
        /// </summary>
        private readonly Spring wide = Spring.Bouncy(120), tall = Spring.Bouncy(0);
        private readonly Spring round = Spring.Bouncy(19), flare = Spring.Bouncy(0);
        private readonly Spring fade = Spring.Smooth(0), small = Spring.Smooth(0), glow = Spring.Smooth(0);
        /// <summary>
        /// Measures real time between frames so the springs step by elapsed seconds, whatever the
        /// frame rate.
        /// </summary>
        private readonly Stopwatch frames = new Stopwatch();
        private TimeSpan lastFrame;
        /// <summary>
        /// True while OnFrame is attached to CompositionTarget.Rendering, so it is never attached
        /// twice.
        /// </summary>
        private bool animating;
        private Stage stage = Stage.Hidden;

        private double fuseShare;  // what is left of the fuse, 1 → 0
        /// <summary>
        /// room is the fixed island canvas, and clip stacks both faces under the island geometry.
        /// The paths are layered shadow, halo, body, rim and fuse.
        /// </summary>
        private Grid room, clip;
        private Path shade, halo, body, rim, fuse;
        private FrameworkElement openFace, foldFace;
        private TextBlock foldedText;

        /// <summary>
        /// Replaced by Update. The buttons answer with this property rather than the constructor
        /// argument, so they report the latest alert.
        /// </summary>
        public Alert Alert { get; private set; }
        /// <summary>
        /// Always one of "island", "bubble", "top", "mini" or "corner". The constructor maps any
        /// other value to "island".
        /// </summary>
        public string Shape { get; }

        // What the rest of the desktop must move out of.
        public double Footprint => Shape == "island" ? 112 : ActualHeight;

        /// <summary>
        /// Builds the island: two faces, one open and one folded, stacked inside a clip grid over
        /// five paths whose geometry Draw renews every frame from the springs. It also wires the
        /// hover and fold timer that move between Open and Folded.
        /// </summary>
        private UIElement Island(Alert alert, Action<Alert, string, int?> answer)
        {
            // Set here before Draw runs at the end of this method, because Aim and OnFrame walk
            // this array.
            springs = new[] { wide, tall, round, flare, fade, small, glow };
            bool alarm = alert.Style == "alarm", notify = alert.Style == "notify";
            // A "down" key wins over the style. It matches Tone, which the other shapes use.
            Brush tone = alert.Key == "down" ? Look.Coral :
                alarm ? Look.Amber : notify ? Look.Mist : Look.Leaf;
            // Assumes every Look brush chosen above is a SolidColorBrush. The halo reuses its
            // colour with alpha 144.
            var hue = ((SolidColorBrush)tone).Color;

            // The open room.
            var card = new Grid { Width = OpenW, Height = OpenH, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
            // Padding of 30 left, 12 top, 26 right and 14 bottom, taken from the FoldS and PillS
            // constants.
            var col = new Grid { Margin = new Thickness(30, FoldS, 26, PillS) };
            col.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); //creature/micro
            col.ColumnDefinitions.Add(new ColumnDefinition()); //text
            col.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); //buttons
            // An alarm shows the clock as its left figure and stores it in the clock field, which
            // Refresh fills each second. Other styles show a creature instead.
            FrameworkElement who = alarm ? (FrameworkElement)(clock = Look.Label("", 28, Look.Paper, false, true)) :
                new Creature(notify ? Mood.Worried : Mood.Awake, Look.MossLight) { Width = 56, Height = 56 };
            who.VerticalAlignment = VerticalAlignment.Center;
            who.Margin = new Thickness(0, 0, 14, 0);
            col.Children.Add(who);

            var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            words.Children.Add(Line(alarm ? Say.Format("alarm_from", alert.Source) :
                notify ? alert.Source : Say.Format("calling", alert.Source), FoldS, Look.Mist, true));
            words.Children.Add(Line(alert.Heading, OpenS - 2, Look.Paper, true));
            // The countdown exists only when the alert has a deadline. Refresh and IslandTick test
            // for it instead of testing the deadline again.
            if (alert.Deadline != null) { countdown = Line("", FoldS, tone, true); words.Children.Add(countdown); }
            // Hidden until MarkMissed shows it. Every shape creates this note, so MarkMissed can
            // rely on it.
            note = Line("", 11, Look.Mist, false); note.Visibility = Visibility.Collapsed;
            words.Children.Add(note);
            Grid.SetColumn(words, 1);
            col.Children.Add(words);

            var buttons = new StackPanel
            { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            if (alert.Site != null)
                buttons.Children.Add(Small(alert.Opens, Look.Spruce, Look.Amber, () => Open(alert, answer)));
            if (alarm) buttons.Children.Add(Small(Say.Text("snooze_short"), Look.MossLight, Look.Paper,
                () => answer(Alert, "snooze", alert.SnoozeMinutes > 0 ? alert.SnoozeMinutes : 5)));
            buttons.Children.Add(Small(alert.Done, Look.Leaf, Look.Ink, () => answer(Alert, "done", null)));
            Grid.SetColumn(buttons, 2);
            col.Children.Add(buttons);
            card.Children.Add(col);
            openFace = card;

            // The folded room – a low line.
            var slip = new StackPanel
            {
                Orientation = Orientation.Horizontal, Height = FoldH,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false
            };
            // A pulsing dot in the alert's tone. It fades between 1 and 0.35 every 0.8 s,
            // reversing, and pulses only while client-area animation is on.
            var dot = new Border
            {
                Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Background = tone,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0)
            };
            if (SystemParameters.ClientAreaAnimation)
                dot.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(1, 0.35, TimeSpan.FromSeconds(0.8)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
            slip.Children.Add(dot);
            // The folded strip starts with the heading; the ticker then shows the time
            // left for a deadline, or the hour for an alarm.
            foldedText = Line(alert.Heading, PillS, Look.Paper, true);
            // 200 − 36 = 164, so the heading fits inside the folded width and is cut with an
            // ellipsis by Line.
            foldedText.MaxWidth = PillW - 36;
            foldedText.VerticalAlignment = VerticalAlignment.Center;
            slip.Children.Add(foldedText);
            foldFace = slip;

            // A black blur shaped like the island. Its opacity follows glow, so the shadow fades
            // in only after the shape settles.
            shade = new Path
            {
                Fill = Brushes.Black, IsHitTestVisible = false, Opacity = 0,
                Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 30, RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance }
            };
            // A coloured blur in the alert's tone behind the body. Its opacity is glow's value
            // directly.
            halo = new Path
            {
                Fill = new SolidColorBrush(Color.FromArgb(144, hue.R, hue.G, hue.B)), IsHitTestVisible = false, Opacity = 0,
                Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 44, RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance }
            };
            // Dark vertical gradient whose lower colour depends on the same down/alarm/other
            // choice as the tone.
            body = new Path
            {
                Fill = alert.Key == "down" ? new LinearGradientBrush(Color.FromRgb(11, 12, 16), Color.FromRgb(58, 23, 26), 90) :
                        alarm ? new LinearGradientBrush(Color.FromRgb(11, 12, 16), Color.FromRgb(51, 37, 26), 90) :
                                new LinearGradientBrush(Color.FromRgb(11, 12, 16), Color.FromRgb(23, 25, 32), 90)
            };
            // White rim stroke that is transparent up to 20% of the height and reaches alpha 64 at
            // the bottom.
            var lit = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.2),
                    new GradientStop(Color.FromArgb(64, 255, 255, 255), 1),
                }
            };
            rim = new Path { Stroke = lit, StrokeThickness = 1, IsHitTestVisible = false, Opacity = 0 };
            // The burning fuse is drawn along the outline in the tone colour. It is collapsed when
            // there is no deadline, so BurnFuse's dashes draw nothing.
            fuse = new Path
            {
                Stroke = tone, StrokeThickness = 2.5, StrokeDashCap = PenLineCap.Round, IsHitTestVisible = false, Opacity = 0,
                Visibility = alert.Deadline == null ? Visibility.Collapsed : Visibility.Visible
            };

            // Both faces sit in one cell. Draw crossfades them through fade and small and clips
            // them to the island geometry.
            clip = new Grid();
            clip.Children.Add(openFace);
            clip.Children.Add(foldFace);
            // Both faces start transparent, so nothing shows until Grow moves the springs.
            openFace.Opacity = 0; foldFace.Opacity = 0;

            // The room always runs left to right so the geometry built around x = 380 stays
            // centred. Only the clip below follows the window's direction.
            room = new Grid { Width = IslandRoom, Height = IslandRoomHeight, FlowDirection = FlowDirection.LeftToRight };
            // Order sets z-order: shadow at the bottom, faces on top.
            foreach (var layer in new UIElement[] { shade, halo, body, rim, fuse, clip })
                room.Children.Add(layer);

            // The shape is drawn left to right; the faces inside follow the language's direction.
            clip.FlowDirection = FlowDirection;
            // Hovering cancels a pending fold and reopens a folded island.
            room.MouseEnter += (_, _) => { fold.Stop(); if (stage == Stage.Folded) Go(Stage.Open); };
            // Leaving an open island restarts the full seven seconds.
            room.MouseLeave += (_, _) => { if (stage == Stage.Open) fold.Start(); };
            fold.Tick += (_, _) =>
            {
                // One-shot: the timer stops itself. It folds only if the pointer is still outside,
                // because it may have re-entered without a MouseEnter reaching the island.
                fold.Stop();
                if (stage == Stage.Open && !room.IsMouseOver) Go(Stage.Folded);
            };

            // First paint, using the springs' starting values before any target is set.
            Draw();
            return room;
        }

        /// <summary>
        /// Runs on Loaded. After Pill, Go schedules the step to Open.
        /// </summary>
        private void Grow() => Go(Stage.Pill);

        /// <summary>
        /// Moves the island to a stage and sets its spring targets, then starts the frame loop.
        /// Asking for the current stage does nothing. Hidden has no case, so it only records the
        /// stage.
        /// </summary>
        private void Go(Stage next)
        {
            if (next == stage) return;
            stage = next;
            // Every change cancels the fold timer. Only the Open case restarts it.
            fold.Stop();
            switch (next)
            {
                case Stage.Pill:
                    Aim(PillW, PillH, PillR, PillS, 0, 0);
                    // After 230 ms the pill opens, unless the stage has already moved on, for
                    // example when Rest was called.
                    After(230, () => { if (stage == Stage.Pill) Go(Stage.Open); });
                    break;
                case Stage.Open:
                    Aim(OpenW, OpenH, OpenR, OpenS, 1, 0);
                    // With the pointer already over the island, the fold waits for MouseLeave
                    // instead.
                    if (!room.IsMouseOver) fold.Start();
                    break;
                case Stage.Folded:
                    Aim(FoldW, FoldH, FoldR, FoldS, 0, 1);
                    break;
            }
            Animate();
        }

        /// <summary>
        /// Sets the shape targets and the face crossfade: open and folded become the open face's
        /// and folded face's target opacities.
        /// </summary>
        private void Aim(double w, double h, double r, double s, double open, double folded)
        {
            wide.Target = w; tall.Target = h; round.Target = r; flare.Target = s;
            fade.Target = open; small.Target = folded;
            // The halo is dimmed during every move. OnFrame raises it again once the shape springs
            // rest.
            glow.Target = 0;
            // With animation off the springs jump straight to their targets.
            if (!SystemParameters.ClientAreaAnimation)
                foreach (var spring in springs) spring.SnapTo(spring.Target);
        }

        /// <summary>
        /// A one-shot delay on the dispatcher: the timer stops before the action runs, so the
        /// action runs once.
        /// </summary>
        private static void After(int milliseconds, Action action)
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(milliseconds) };
            timer.Tick += (_, _) => { timer.Stop(); action(); };
            timer.Start();
        }

        // Frames run while the springs move and stop when they are all at rest.
        private void Animate()
        {
            // A second call while frames are running would attach OnFrame twice and step the
            // springs double.
            if (animating) return;
            animating = true;
            // Restarting the stopwatch at zero pairs with lastFrame = 0, so the first frame
            // measures from now, not from a past run.
            frames.Restart();
            lastFrame = TimeSpan.Zero;
            CompositionTarget.Rendering += OnFrame;
            // Detaches the frame handler if the window closes mid-animation.
            Closed += (_, _) => CompositionTarget.Rendering -= OnFrame;
        }

        private void OnFrame(object sender, EventArgs e)
        {
            var now = frames.Elapsed;
            // Capped at 50 ms, so a stalled frame or debugger pause steps the springs at most 0.05
            // s instead of a jump. At 60 fps each step is about 0.0167 s.
            double seconds = Math.Min((now - lastFrame).TotalSeconds, 0.05);
            lastFrame = now;
            foreach (var spring in springs) spring.Step(seconds);
            // Only the four shape springs decide when the halo may come back, so the glow rises
            // after the shape has settled.
            bool atRest = wide.IsAtRest && tall.IsAtRest && round.IsAtRest && flare.IsAtRest;
            if (atRest && stage == Stage.Open) glow.Target = RestingGlow;
            if (atRest && stage == Stage.Folded) glow.Target = FoldGlow;
            Draw();
            // The loop ends only when all seven springs rest, including the glow that was just
            // given a new target, so that fade also gets animated.
            if (springs.All(s => s.IsAtRest)) { CompositionTarget.Rendering -= OnFrame; animating = false; }
        }

        /// <summary>
        /// Rebuilds the island geometry from the current spring values and applies it to every
        /// layer, then sets each layer's opacity from the fade, small and glow springs.
        /// </summary>
        private void Draw()
        {
            // Half of the 760-wide room, the x the shape is built around.
            const double side = 380;
            // The same filled geometry serves as shadow, halo, body and the faces' clip, so all of
            // them change shape together.
            var island = IslandShape.Build(side, wide.Value, tall.Value, round.Value, flare.Value, true);
            shade.Data = halo.Data = body.Data = island;
            clip.Clip = island;

            // Built again with the last flag false for the stroked layers, the rim and the fuse.
            var outline = IslandShape.Build(side, wide.Value, tall.Value, round.Value, flare.Value, false);
            fuse.Data = rim.Data = outline;

            openFace.Opacity = fade.Value;
            // Clickable once it is more than half faded in.
            openFace.IsHitTestVisible = fade.Value > 0.5;
            foldFace.Opacity = small.Value;
            // The rim and fuse follow whichever face is more visible, so they do not dip during a
            // crossfade. With fade 0.3 and small 0.6 they show at 0.6, and the value is capped at
            // 1.
            double reveal = Math.Min(Math.Max(fade.Value, small.Value), 1);
            rim.Opacity = fuse.Opacity = reveal;
            halo.Opacity = glow.Value;
            shade.Opacity = Math.Min(glow.Value * 1.2, 0.8);
            BurnFuse();
        }

        /// <summary>
        /// Shows the remaining fuse as a single dash followed by a long gap. WPF measures dash
        /// lengths in multiples of the stroke thickness, so the dash is divided by 2.5 to come out
        /// at perimeter × share.
        /// </summary>
        private void BurnFuse()
        {
            // Counts the width once and the height twice. Open gives 600 + 2 × 100 = 800, and a
            // share of 0.5 gives a dash of 400 / 2.5 = 160 units, or 400 px, then a gap of 800
            // units (2000 px), so no second dash appears.
            double perimeter = wide.Value + 2 * tall.Value;
            fuse.StrokeDashArray = new DoubleCollection { perimeter * fuseShare / fuse.StrokeThickness, perimeter };
        }

        // Keeps the folded strip and the fuse current: the time left for a deadline,
        // the hour for an alarm.
        private void IslandTick()
        {
            // Only the island sets foldedText, so this guards against Refresh reaching here before
            // Island has built it.
            if (foldedText == null) return;
            if (Alert.Deadline is double end)
            {
                double left = end - Alert.Now;
                // Once the deadline has passed, the strip copies the countdown text that Refresh
                // set just before this, which carries the late wording.
                foldedText.Text = left < 0 ? countdown.Text : Say.Span(left);
                // The fuse spans from Created to the deadline. Without Created it assumes a start
                // 1200 before now: a deadline 600 ahead gives 600 + 1200 = 1800, so the share is
                // 600 / 1800 ≈ 0.33.
                double window = Alert.Deadline.Value - (Alert.Created ?? Alert.Now - 1200);
                // Clamped to 0..1. A zero or negative span leaves no fuse at all.
                fuseShare = window > 0 ? Math.Max(0, Math.Min(left / window, 1)) : 0;
                BurnFuse();
            }
            else if (clock != null) foldedText.Text = Alert.Source + "   " + clock.Text;
        }

        /// <summary>
        /// Places the island straight into its open or folded rest without animation, glow
        /// included, and then redraws. It changes the stage field directly, so the fold timer is
        /// not started.
        /// </summary>
        public void Rest(bool folded)
        {
            stage = folded ? Stage.Folded : Stage.Open;
            Aim(folded ? FoldW : OpenW, folded ? FoldH : OpenH, folded ? FoldR : OpenR,
                folded ? FoldS : OpenS, folded ? 0 : 1, folded ? 1 : 0);
            // Set after Aim, which zeroes glow, and before the snap, so the halo appears at once.
            glow.Target = folded ? FoldGlow : RestingGlow;
            foreach (var spring in springs) spring.SnapTo(spring.Target);
            Refresh();
            Draw();
        }

        /// <summary>
        /// Tone colour for an alert, also available to callers: coral for a "down" key, otherwise
        /// amber for alarms, mist for notices and leaf for the rest.
        /// </summary>
        public static Brush Tone(Alert alert) =>
            alert.Key == "down" ? Look.Coral :
            alert.Style == "alarm" ? Look.Amber : alert.Style == "notify" ? Look.Mist : Look.Leaf;

        /// <summary>
        /// Builds the bubble: a rounded card with a tone dot and source line, heading, optional
        /// body, countdown and buttons. It keeps the card in bubbleCard so PopFrom can animate it.
        /// </summary>
        private UIElement Bubble(Alert alert, Action<Alert, string, int?> answer)
        {
            bool alarm = alert.Style == "alarm", notify = alert.Style == "notify";
            Brush tone = Tone(alert);

            var col = new StackPanel { Margin = new Thickness(18, PillS, 18, PillS) };
            var dot = new StackPanel { Orientation = Orientation.Horizontal };
            dot.Children.Add(new Border
            {
                Width = 9, Height = 9, CornerRadius = new CornerRadius(4.5), Background = tone,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
            });
            dot.Children.Add(Line(alarm ? Say.Format("alarm_from", alert.Source) :
                notify ? alert.Source : Say.Format("calling", alert.Source), FoldS, Look.Mist, true));
            // Here the alarm clock is a small label beside the source line, filled by Refresh like
            // the others.
            if (alarm) { clock = Line("", FoldS, Look.Mist, true); clock.Margin = new Thickness(8, 0, 0, 0); dot.Children.Add(clock); }
            col.Children.Add(dot);

            var heading = Look.Label(alert.Heading, 17, Look.Paper, false, true);
            heading.TextAlignment = TextAlignment.Left;
            heading.Margin = new Thickness(0, 4, 0, 0);
            col.Children.Add(heading);
            // Body must not be null. An empty body adds no line.
            if (alert.Body.Length > 0)
                col.Children.Add(Line(alert.Body, FoldS, Look.Mist, false));
            if (alert.Deadline != null) { countdown = Line("", FoldS, tone, true); countdown.Margin = new Thickness(0, 4, 0, 0); col.Children.Add(countdown); }
            note = Line("", 11, Look.Mist, false); note.Visibility = Visibility.Collapsed;
            col.Children.Add(note);

            var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            // Here Done comes first, unlike the island and banner, which put the site button first
            // and Done last.
            buttons.Children.Add(Small(alert.Done, Look.Leaf, Look.Ink, () => answer(Alert, "done", null)));
            if (alarm) buttons.Children.Add(Small(Say.Text("snooze_short"), Look.MossLight, Look.Paper,
                () => answer(Alert, "snooze", alert.SnoozeMinutes > 0 ? alert.SnoozeMinutes : 5)));
            if (alert.Site != null) buttons.Children.Add(Small(alert.Opens, Look.Spruce, Look.Amber, () => Open(alert, answer)));
            // Replaces the (6,0,0,0) margin that Small gives each button with a right-hand gap,
            // which suits the wrapping panel.
            foreach (UIElement child in buttons.Children) ((FrameworkElement)child).Margin = new Thickness(0, 0, 6, 0);
            col.Children.Add(buttons);

            // The border takes the tone colour at alpha 96. The gradient background reuses the
            // down/alarm choice, and any other style gets a flat colour.
            bubbleCard = new Border
            {
                Child = col, CornerRadius = new CornerRadius(OpenS), Margin = new Thickness(FoldS),
                Background = alert.Key == "down" ? new LinearGradientBrush(Color.FromRgb(17, 18, 23), Color.FromRgb(58, 23, 26), 90) :
                    alarm ? new LinearGradientBrush(Color.FromRgb(17, 18, 23), Color.FromRgb(51, 37, 26), 90) :
                    Look.Ink,
                BorderBrush = new SolidColorBrush(Color.FromArgb(96, ((SolidColorBrush)tone).Color.R, ((SolidColorBrush)tone).Color.G, ((SolidColorBrush)tone).Color.B)),
                BorderThickness = new Thickness(1.2),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                { BlurRadius = 24, ShadowDepth = 4, Direction = 270, Opacity = 0.5 }
            };
            return bubbleCard;
        }

        // The card grows out of the corner of the widget that carried it, not from
        // the middle of the screen.
        public void PopFrom(bool widgetOnRight)
        {
            // Only Bubble sets bubbleCard, so this does nothing for the other shapes.
            if (bubbleCard == null) return;
            // The card starts at 0.4 of its size, the FoldGlow value, and scales up to 1.
            var grow = new ScaleTransform(FoldGlow, FoldGlow);
            bubbleCard.RenderTransform = grow;
            // In a right-to-left window the transform origin's x is mirrored, so the side is
            // flipped. A widget on the right in an RTL window yields origin x = 0, which lands on
            // the right on screen.
            bool onRight = widgetOnRight != (FlowDirection == FlowDirection.RightToLeft);
            bubbleCard.RenderTransformOrigin = new Point(onRight ? 1 : 0, 1);

            // Without motion the card is simply there, exactly where it ends.
            if (!SystemParameters.ClientAreaAnimation) { grow.ScaleX = grow.ScaleY = 1; return; }
            // One overshoot on the way to full size, over 480 ms. The opacity reaches 1 after 160
            // ms.
            var settle = new ElasticEase { Oscillations = 1, Springiness = 6, EasingMode = EasingMode.EaseOut };
            grow.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(480)) { EasingFunction = settle });
            grow.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(480)) { EasingFunction = settle });
            bubbleCard.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
        }
        private Border bubbleCard;

        /// <summary>
        /// Each Add appends a star column and puts the child in the next free column, so all
        /// columns are equal. Every child after the first gets an 8 px left gap.
        /// </summary>
        private sealed class EqualColumns // equal columns, one per child
        {
            public readonly Grid Grid = new Grid();
            public void Add(UIElement child)
            {
                Grid.ColumnDefinitions.Add(new ColumnDefinition());
                Grid.SetColumn(child, Grid.Children.Count);
                if (Grid.Children.Count > 0) ((FrameworkElement)child).Margin = new Thickness(8, 0, 0, 0);
                Grid.Children.Add(child);
            }
        }

        /// <summary>
        /// Width of the card shape ("corner"). The constructor uses it as the window width.
        /// </summary>
        private const int CardWidth = 400;  // the card's width; the window around it matches
        private TextBlock countdown;
        private TextBlock clock;
        private TextBlock note;

        /// <summary>
        /// Stores the alert, normalises the shape, and sets up a topmost, transparent,
        /// non-activating window. It then builds the content for the shape and starts the
        /// one-second refresh. The island also starts growing once loaded.
        /// </summary>
        public RingWindow(Alert alert, Action<Alert, string, int?> answer, string shape = "island")
        {
            Alert = alert;
            Shape = shape == "top" || shape == "mini" || shape == "corner" || shape == "bubble" ? shape : "island";
            Title = "Siren";
            // Island 760, bubble 360, top 640, mini 380, card 400.
            Width = Shape == "island" ? IslandRoom : Shape == "bubble" ? 360 : Shape == "top" ? 640 : Shape == "mini" ? 380 : CardWidth;
            // The island keeps a fixed height so its animation never resizes the window. The other
            // shapes take the height of their content.
            if (Shape == "island") Height = IslandRoomHeight; else SizeToContent = SizeToContent.Height;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            // Mirrors the whole window for right-to-left languages. The island room resets itself
            // to left to right.
            FlowDirection = Say.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

            // Never take focus and stay out of the alt-tab ring: deciding a call
            // must not move the working windows behind it.
            SourceInitialized += (_, _) =>
            {
                // The handle exists only from SourceInitialized on. OR-ing into the current style
                // keeps the bits WPF has already set.
                var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (IntPtr.Size == 8) SetWindowLong(handle, GWL_EXSTYLE,
                    (IntPtr)((GetWindowLong(handle, GWL_EXSTYLE).ToInt64() | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW)));
                else SetWindowLong32(handle, GWL_EXSTYLE, (int)(GetWindowLong32(handle, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW));
            };

            // Built before the first Refresh below, which needs the clock, countdown and note
            // fields the builders assign.
            Content = Shape == "island" ? Island(alert, answer) :
                      Shape == "bubble" ? Bubble(alert, answer) :
                      Shape == "top" ? Banner(alert, answer) : Shape == "mini" ? Mini(alert, answer) : Card(alert, answer);

            tick.Tick += (_, _) => Refresh();
            Refresh();
            tick.Start();
            // Both timers are stopped on close so their ticks no longer reach a closed window.
            Closed += (_, _) => { tick.Stop(); fold.Stop(); };
            if (Shape == "island") Loaded += (_, _) => Grow();
        }

        /// <summary>
        /// Builds the card shape: a tall panel with the source, a ringing creature for calls,
        /// heading, body, countdown and note. Alarms get the drag knob and a snooze stepper, other
        /// styles a Done pill, and an open-site pill is added when there is a site.
        /// </summary>
        private UIElement Card(Alert alert, Action<Alert, string, int?> answer)
        {
            bool alarm = alert.Style == "alarm", notify = alert.Style == "notify";
            Brush ground = alarm ? new LinearGradientBrush(((SolidColorBrush)Look.Deep).Color, Color.FromRgb(74, 52, 36), 90) :
                           notify ? Look.Moss : Look.Deep;
            Brush ink = Look.Paper, faint = Look.Mist;

            var body = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
            if (alarm)
            {
                clock = Look.Label("", 56, ink, false, true);
                body.Children.Add(clock);
                body.Children.Add(Look.Label(Say.Format("alarm_from", alert.Source), 13, faint, true));
            }
            else
            {
                body.Children.Add(Look.Label(notify ? alert.Source : Say.Format("calling", alert.Source), 13, faint, true));
            }
            // A call gets the ringing creature; notices and alarms do not.
            if (!notify && !alarm)
                body.Children.Add(new Creature(Mood.Ringing, Look.MossLight) { Height = 130, Margin = new Thickness(0, 6, 0, 8) });
            // Notices use a smaller heading, and the last two flags are swapped between notices
            // and the other styles.
            body.Children.Add(Look.Label(alert.Heading, notify ? 17 : 21, ink, notify, !notify));
            if (alert.Body.Length > 0)
            {
                var detail = Look.Label(alert.Body, 13, faint, false);
                detail.Margin = new Thickness(0, 4, 0, 0);
                body.Children.Add(detail);
            }
            if (alert.Deadline != null)
            {
                countdown = Look.Label("", 15, ink, true);
                countdown.Margin = new Thickness(0, 8, 0, 0);
                body.Children.Add(countdown);
            }
            note = Look.Label("", 12, faint); note.Visibility = Visibility.Collapsed;
            body.Children.Add(note);

            string site = alert.Site;
            if (alarm)
            {
                // A local copy that the stepper changes. The drag-down action and the snooze
                // button capture this same variable, so either one snoozes for the minutes
                // currently shown.
                int minutes = alert.SnoozeMinutes > 0 ? alert.SnoozeMinutes : 5;
                body.Children.Add(DragX(alert.Done, Say.Text("snooze_short"),
                    () => answer(Alert, "done", null), () => answer(Alert, "snooze", minutes)));
                var gesture = Look.Label(Say.Text("drag_hint"), 11, faint);
                gesture.Margin = new Thickness(0, 6, 0, 0);
                body.Children.Add(gesture);

                // Left to right even in RTL, so − stays on the left and + on the right.
                var extra = new Grid { Margin = new Thickness(0, 12, 0, 0), FlowDirection = FlowDirection.LeftToRight };
                extra.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                extra.ColumnDefinitions.Add(new ColumnDefinition());
                extra.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Declared before ShowMinutes so the local function can capture it. It is assigned
                // before ShowMinutes first runs below.
                Button snooze = null;
                // Only the digits and the words around them are localised.
                void ShowMinutes() => ((TextBlock)snooze.Content).Text =
                    Say.Format("snooze_for_minutes", Say.Digits(minutes.ToString(CultureInfo.InvariantCulture)));
                var shorter = Look.Pill("−", Look.MossLight, ink, () =>
                {
                    // Steps of 5, never under 5. From 5 it stays at 5.
                    minutes = Math.Max(5, minutes - 5); ShowMinutes();
                }, 40);
                shorter.Width = 40;
                snooze = Look.Pill("", Look.MossLight, ink, () => answer(Alert, "snooze", minutes), 40);
                snooze.Margin = new Thickness(8, 0, 8, 0);
                var longer = Look.Pill("+", Look.MossLight, ink, () =>
                {
                    // Never over 60. From 60 it stays at 60.
                    minutes = Math.Min(60, minutes + 5); ShowMinutes();
                }, 40);
                longer.Width = 40;
                // Fills the snooze label now. Until then it was created with empty text.
                ShowMinutes();
                Grid.SetColumn(snooze, 1); Grid.SetColumn(longer, 2);
                extra.Children.Add(shorter); extra.Children.Add(snooze); extra.Children.Add(longer);
                body.Children.Add(extra);
            }
            else
            {
                var done = Look.Pill(alert.Done, Look.Leaf, Look.Ink, () => answer(Alert, "done", null), 48);
                done.Margin = new Thickness(0, PillS, 0, 0);
                body.Children.Add(done);
            }

            if (site != null)
            {
                var open = Look.Pill(alert.Opens, Brushes.Transparent, Look.Amber,
                    () => Open(alert, answer), 36);
                open.Margin = new Thickness(0, 4, 0, 0);
                body.Children.Add(open);
            }

            return new Border
            {
                Background = ground, CornerRadius = new CornerRadius(24), Margin = new Thickness(PillS),
                Child = body,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                { BlurRadius = 22, ShadowDepth = 6, Direction = 270, Opacity = 0.4 }
            };
        }

        /// <summary>
        /// Builds the top banner: the same three-column layout as the island's open face, with the
        /// clock or creature, the text lines and the buttons, inside one rounded bar. The countdown
        /// here is always amber.
        /// </summary>
        private UIElement Banner(Alert alert, Action<Alert, string, int?> answer)
        {
            bool alarm = alert.Style == "alarm", notify = alert.Style == "notify";
            var row = new Grid { Margin = new Thickness(14, FoldS, 16, FoldS) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); //creature/micro
            row.ColumnDefinitions.Add(new ColumnDefinition()); //text
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); //buttons

            FrameworkElement who = alarm ? (FrameworkElement)(clock = Look.Label("", 24, Look.Paper, false, true)) :
                new Creature(notify ? Mood.Worried : Mood.Awake, Look.MossLight) { Width = 52, Height = 52 };
            who.VerticalAlignment = VerticalAlignment.Center;
            who.Margin = new Thickness(0, 0, 14, 0);
            row.Children.Add(who);

            var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            words.Children.Add(Line(alarm ? Say.Format("alarm_from", alert.Source) : notify ? alert.Source : Say.Format("calling", alert.Source),
                FoldS, Look.Mist, true));
            words.Children.Add(Line(alert.Heading, 16, Look.Paper, true));
            if (alert.Deadline != null) { countdown = Line("", FoldS, Look.Amber, true); words.Children.Add(countdown); }
            note = Line("", 11, Look.Mist, false); note.Visibility = Visibility.Collapsed;
            words.Children.Add(note);
            Grid.SetColumn(words, 1);
            row.Children.Add(words);

            var buttons = new StackPanel
            { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            if (alert.Site != null)
                buttons.Children.Add(Small(alert.Opens, Look.Spruce, Look.Amber, () => Open(alert, answer)));
            if (alarm) buttons.Children.Add(Small(Say.Text("snooze_short"), Look.MossLight, Look.Paper,
                () => answer(Alert, "snooze", alert.SnoozeMinutes > 0 ? alert.SnoozeMinutes : 5)));
            buttons.Children.Add(Small(alert.Done, Look.Leaf, Look.Ink, () => answer(Alert, "done", null)));
            Grid.SetColumn(buttons, 2);
            row.Children.Add(buttons);

            return new Border
            {
                Background = alarm ? new LinearGradientBrush(((SolidColorBrush)Look.Deep).Color,
                    Color.FromRgb(74, 52, 36), 0) : notify ? Look.Moss : Look.Deep,
                CornerRadius = new CornerRadius(22), Margin = new Thickness(FoldS),
                Child = row,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                { BlurRadius = 20, ShadowDepth = 4, Direction = 270, Opacity = 0.45 }
            };
        }

        // The glance: a line with the gist, the key hints as a tooltip, and the buttons.
        private UIElement Mini(Alert alert, Action<Alert, string, int?> answer)
        {
            // Only the alarm style is checked here. Its dot colour follows the style alone,
            // without the "down" case that Tone applies.
            bool alarm = alert.Style == "alarm";
            var row = new Grid { Margin = new Thickness(FoldS, 9, 9, 9) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            row.Children.Add(new Border
            {
                Width = 10, Height = 10, CornerRadius = new CornerRadius(5), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0), Background = alarm ? Look.Amber : alert.Style == "notify" ? Look.Mist : Look.Leaf
            });

            var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            words.Children.Add(Line(alert.Heading, 13, Look.Paper, true));
            var under = new StackPanel { Orientation = Orientation.Horizontal };
            under.Children.Add(Line(alert.Source, 11, Look.Mist, false));
            if (alert.Deadline != null) { countdown = Line("", 11, Look.Amber, true); countdown.Margin = new Thickness(8, 0, 0, 0); under.Children.Add(countdown); }
            words.Children.Add(under);
            // Hovering the text shows the key hints, one text for alarms and another for calls and
            // notices.
            words.ToolTip = alarm ? Say.Text("keys_alarm") : Say.Text("keys_call");
            note = Line("", 10, Look.Mist, false); note.Visibility = Visibility.Collapsed;
            words.Children.Add(note);
            Grid.SetColumn(words, 1);
            row.Children.Add(words);

            var buttons = new StackPanel
            { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            // Glyph buttons at a fixed 36 width, so Small clears their text margin to keep the
            // glyph centred.
            if (alarm) buttons.Children.Add(Small("Zz", Look.MossLight, Look.Paper,
                () => answer(Alert, "snooze", alert.SnoozeMinutes > 0 ? alert.SnoozeMinutes : 5), 36));
            buttons.Children.Add(Small("✓", Look.Leaf, Look.Ink, () => answer(Alert, "done", null), 36));
            Grid.SetColumn(buttons, 2);
            row.Children.Add(buttons);

            return new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(235, 17, 18, 23)),
                CornerRadius = new CornerRadius(PillS), Margin = new Thickness(8), Child = row,
                BorderBrush = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)), BorderThickness = new Thickness(1)
            };
        }

        /// <summary>
        /// Builds a single-line, left-aligned label that ends with an ellipsis instead of wrapping
        /// or growing.
        /// </summary>
        private static TextBlock Line(string text, double size, Brush color, bool bold)
        {
            var line = Look.Label(text, size, color, bold, false);
            line.TextAlignment = TextAlignment.Left;
            line.TextWrapping = TextWrapping.NoWrap;
            line.TextTrimming = TextTrimming.CharacterEllipsis;
            return line;
        }

        private static readonly Brush Shade = new SolidColorBrush(Color.FromArgb(36, 17, 18, 23));

        /// <summary>
        /// Builds a pill button with a 6 px left gap. A width above zero fixes the width and
        /// removes the text margin; otherwise the button is at least 76 wide.
        /// </summary>
        private static Button Small(string text, Brush ground, Brush ink, Action click, double width = 0)
        {
            var button = Look.Pill(text, ground, ink, click, 34); button.Margin = new Thickness(6, 0, 0, 0);
            if (width > 0) { button.Width = width; ((TextBlock)button.Content).Margin = new Thickness(0); }
            else button.MinWidth = 76;
            return button;
        }

        /// <summary>
        /// Answers done even if the browser fails to start. Only Win32Exception is caught, and
        /// alert.Site comes from the alert the face was built with.
        /// </summary>
        private void Open(Alert alert, Action<Alert, string, int?> answer)
        {
            try { OpenSite(alert.Site); }
            catch (System.ComponentModel.Win32Exception) { }
            answer(Alert, "done", null);
        }

        // Hands a web address to the default browser; anything that is not an
        // http or https address is not launched.
        private static void OpenSite(string site)
        {
            // AbsoluteUri hands the shell the parsed, normalised form of the address, not the raw
            // string.
            if (Uri.TryCreate(site, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }

        // Answers the alert as its buttons would, snoozing for the alert's own minutes.
        public void Press(string action, Action<Alert, string, int?> answer)
        {
            // Uses the alert's own minutes, or 5. A value changed with the card's −/+ stepper is
            // not used here. Any action other than "snooze" gets null minutes.
            int minutes = Alert.SnoozeMinutes > 0 ? Alert.SnoozeMinutes : 5;
            answer(Alert, action, action == "snooze" ? (int?)minutes : null);
        }

        /// <summary>
        /// Ticks once a second from the constructor until Closed.
        /// </summary>
        private readonly DispatcherTimer tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        /// <summary>
        /// Updates the clock, the countdown and, for the island, the folded strip and fuse. Any of
        /// these that the current shape did not create is skipped.
        /// </summary>
        private void Refresh()
        {
            // Formats the hour with the invariant culture first, then localises only the digits.
            if (clock != null) clock.Text = Say.Digits(DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture));
            if (countdown != null)
            {
                // The countdown exists only if the alert had a deadline when its face was built,
                // so Value is read without a check.
                var left = Alert.Deadline.Value - Alert.Now;
                // A negative time left picks the "late" text and a non-negative one the "left"
                // text. Both get the same span.
                countdown.Text = Say.Format(left < 0 ? "late" : "left", Say.Span(left));
            }
            if (Shape == "island") IslandTick();
        }

        public void MarkMissed(bool missed)
        {
            // The text is set every time, and only the visibility follows the flag.
            note.Text = Say.Text("missed"); note.Visibility = missed ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Only the Alert property changes. Headings and labels already built keep the old text,
        /// while Refresh and the button answers use the new alert.
        /// </summary>
        public void Update(Alert alert) => Alert = alert;

        // Moves the window to a new place; the vertical move glides when the window
        // is already showing.
        public void SlideTo(double left, double top)
        {
            // The horizontal move is instant. Only Top glides.
            Left = left;
            // A hidden window, or one with no Top yet, is placed directly, because there is
            // nothing to glide from.
            if (!IsVisible || double.IsNaN(Top)) { Top = top; return; }
            var glide = new QuinticEase { EasingMode = EasingMode.EaseOut };
            // Glides Top to the new value over 240 ms, starting fast and easing out.
            BeginAnimation(TopProperty, new DoubleAnimation(top, TimeSpan.FromMilliseconds(240)) { EasingFunction = glide });
        }

        // Up to finish, down to snooze: the knob must be pushed most of the way, so
        // a tap does neither.
        private static UIElement DragX(string doneLabel, string laterLabel, Action done, Action later)
        {
            // Builds the knob and its two labels: the knob moves up to 70 px either way on a
            // translate, and its labels brighten with distance.
            var column = new StackPanel { Margin = new Thickness(0, PillS, 0, 0) };
            var up = Look.Label("↑  " + doneLabel, FoldS, Look.Leaf, true) ; up.Opacity = 0.6;
            var down = Look.Label("↓  " + laterLabel, FoldS, Look.Amber, true) ; down.Opacity = 0.6;
            const double travel = 70;
            var move = new TranslateTransform();
            var knob = new Border
            {
                Width = 72, Height = 72, CornerRadius = new CornerRadius(36),
                Background = new SolidColorBrush(Color.FromArgb(56, 255, 255, 255)),
                // Clear of the faint fill, so it actually reads as the handle it is.
                BorderBrush = new SolidColorBrush(Color.FromArgb(176, 255, 255, 255)), BorderThickness = new Thickness(1.5),
                HorizontalAlignment = HorizontalAlignment.Center, RenderTransform = move, Cursor = Cursors.SizeNS,
                Child = new TextBlock { Text = "✕", FontSize = 28, Foreground = Look.Paper, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            // 70 × 2 + 72 = 212, enough for the 72 px knob to move 70 px either way from the
            // centre.
            var track = new Grid { Height = travel * 2 + 72 }; track.Children.Add(knob);
            // Shared by the three handlers. Once finished is set, the knob ignores further drags,
            // so one gesture answers only once.
            double start = 0; bool dragging = false, finished = false;
            // The offset already on the knob is subtracted, so grabbing it while it springs back
            // does not make it jump.
            knob.MouseLeftButtonDown += (_, e) => { dragging = true; start = e.GetPosition(track).Y - move.Y; knob.CaptureMouse(); };
            knob.MouseMove += (_, e) =>
            {
                if (!dragging || finished) return;
                // Removes any return animation, whose value would otherwise override the direct Y
                // set below.
                move.BeginAnimation(TranslateTransform.YProperty, null);
                // Held within ±70. Dragging 100 px up still stops at −70.
                move.Y = Math.Max(-travel, Math.Min(travel, e.GetPosition(track).Y - start));
                // Each label goes from 0.6 to 1 as the knob reaches its end: at −35, up shows 0.8
                // and down stays 0.6.
                up.Opacity = 0.6 + 0.4 * Math.Max(0, -move.Y / travel);
                down.Opacity = 0.6 + 0.4 * Math.Max(0, move.Y / travel);
            };
            knob.MouseLeftButtonUp += (_, _) =>
            {
                // Capture is released before the finished check, so the mouse is freed even after
                // a completed gesture.
                if (!dragging) return;
                dragging = false; knob.ReleaseMouseCapture();
                if (finished) return;
                // Only a push past four fifths of the way counts; a tap's jitter does not.
                if (move.Y <= -travel * 0.8) { finished = true; done(); }
                else if (move.Y >= travel * 0.8) { finished = true; later(); }
                else
                {
                    // Springs back to the centre over 220 ms, overshooting slightly before
                    // settling.
                    move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(220))
                    { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut } });
                    up.Opacity = down.Opacity = 0.6;
                }
            };
            column.Children.Add(up); column.Children.Add(track); column.Children.Add(down);
            return column;
        }
    }
}
