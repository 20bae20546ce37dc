/*
 * Fetches a delivery plan for one alert on a worker thread, shows it, and lets the user trigger
 * delivery of it. All display comes from three fields, plan, problem and sending, and each change
 * to them is followed by Draw, which clears the panel and rebuilds every row and button. Run
 * carries both the plan fetch and the delivery call off the UI thread and hands the outcome back
 * through the Dispatcher. A successful delivery sets Delivered and closes the window; a failed one
 * keeps the plan and shows the reason.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace SirenDesktop
{
    public sealed class DeliverWindow : Window
    {
        private readonly Config config;
        private readonly long alertId;
        /// <summary>
        /// Null until a reply arrives, unless the constructor was given a sample; a failed fetch
        /// leaves it null.
        /// </summary>
        private Dictionary<string, object> plan;
        /// <summary>
        /// Text of the last failure from Run, cleared before each retry or delivery attempt.
        /// </summary>
        private string problem;
        /// <summary>
        /// Set true only while the delivery call runs; Run resets it on the UI thread whatever the
        /// outcome.
        /// </summary>
        private bool sending;
        /// <summary>
        /// Root panel; Draw empties and refills it on every redraw.
        /// </summary>
        private readonly StackPanel page = new StackPanel { Margin = new Thickness(22) };

        public DeliverWindow(Window owner, Config config, long alertId,
                             Dictionary<string, object> sample = null)
        {
            this.config = config;
            this.alertId = alertId;
            Owner = owner;
            Title = Say.Text("deliver");
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner
                                                  : WindowStartupLocation.CenterScreen;
            Background = Look.Spruce;
            FlowDirection = Say.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            Content = new Border { Background = Look.Spruce, Child = page };

            // The native handle exists only from SourceInitialized on, so the DWM attribute is set
            // here with a 4-byte int of 1.
            SourceInitialized += delegate
            {
                int dark = 1;
                DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 20, ref dark, 4);
            };
            // Esc or the window's close never abandons a send still in flight.
            Closing += delegate(object _, System.ComponentModel.CancelEventArgs e)
            {
                e.Cancel = sending;
            };

            // A supplied sample is shown as the plan and no fetch is started.
            plan = sample;
            // Drawn before Run starts so the loading text shows while the fetch is pending.
            Draw();
            if (sample == null) Run(delegate { return HubClient.DeliverPlan(config, alertId); },
                                    delegate(Dictionary<string, object> reply) { plan = reply; });
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
        /// <summary>
        /// Set only after the delivery call returns without throwing; read by the caller once the
        /// dialog closes.
        /// </summary>
        public bool Delivered { get; private set; }

        /// <summary>
        /// Returns an empty string for a null dictionary, a missing key or a non-string value, so
        /// callers can test Length alone.
        /// </summary>
        private static string Text(Dictionary<string, object> raw, string name)
        {
            object value;
            if (raw == null || !raw.TryGetValue(name, out value)) return "";
            return value as string ?? "";
        }

        // The plan, and the result of delivering it, each come back over HTTP.
        private void Run<T>(Func<T> call, Action<T> done)
        {
            // IsBackground keeps a pending call from holding the process open after the app exits.
            new Thread(delegate()
            {
                T result = default(T);
                string why = null;
                try { result = call(); }
                catch (WebException failure) { why = HubClient.Reason(failure) ?? failure.Message; }
                catch (Exception failure) { why = failure.Message; }
                Dispatcher.Invoke(new Action(delegate()
                {
                    // Cleared before done runs, because done may call Close and the Closing
                    // handler would cancel it while sending is still true.
                    sending = false;
                    // On failure done is skipped, so plan keeps its previous value.
                    if (why != null) problem = why; else done(result);
                    Draw();
                }));
            }) { IsBackground = true }.Start();
        }

        private void Draw()
        {
            page.Children.Clear();
            page.Children.Add(Look.Label(Say.Text("deliver_title"), 17, Look.Paper, true));
            // True only when the plan has "ok" holding a boolean true; a string "true" or a
            // missing key gives false.
            bool ok = plan != null && plan.TryGetValue("ok", out object raw) && raw is bool b && b;
            if (plan == null && problem == null)
            {
                page.Children.Add(Spaced(Look.Label(Say.Text("deliver_loading"), 13, Look.Mist), 12));
            }
            else if (plan != null)
            {
                string embark = Text(plan, "embark_id");
                if (embark.Length > 0)
                    page.Children.Add(Spaced(EmbarkRow(embark), 10));
                else
                    page.Children.Add(Spaced(Look.Label(Say.Text("deliver_no_id"), 13, Look.Mist), 10));
                object listed;
                // Entries that are not strings are shown as empty bubbles instead of being
                // dropped.
                IEnumerable messages = plan.TryGetValue("messages", out listed) ? listed as IEnumerable : null;
                IEnumerable<string> lines = messages == null
                    ? Enumerable.Empty<string>()
                    : messages.Cast<object>().Select(delegate(object m) { return m as string ?? ""; });
                foreach (string line in lines)
                {
                    TextBlock t = Look.Label(line, 13, Look.Paper);
                    // Messages stay left to right even in a right-to-left layout.
                    t.FlowDirection = FlowDirection.LeftToRight;
                    t.TextAlignment = TextAlignment.Left;
                    page.Children.Add(new Border
                    {
                        Background = Look.Moss, CornerRadius = new CornerRadius(12), Padding = new Thickness(12),
                        Margin = new Thickness(0, 8, 0, 0), Child = t,
                        FlowDirection = FlowDirection.LeftToRight,
                    });
                }
                page.Children.Add(Spaced(Look.Label(Say.Text("deliver_note"), 12, Look.Mist), 10));
                // The plan's own "problem" text fills the message, or an empty string if it has
                // none.
                if (!ok)
                    page.Children.Add(Spaced(Look.Label(Say.Format("deliver_cannot", Text(plan, "problem")), 12, Look.Coral), 8));
            }
            if (problem != null)
                page.Children.Add(Spaced(Look.Label(problem, 12, Look.Coral), 8));

            Grid row = new Grid { Margin = new Thickness(0, 16, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition());
            // A failed plan retries on the same button rather than leaving only Cancel.
            Button go = plan == null && problem != null && !sending
                ? Look.Pill(Say.Text("deliver_retry"), Look.Leaf, Look.Ink, delegate
                  {
                      problem = null;
                      Draw();
                      Run(delegate { return HubClient.DeliverPlan(config, alertId); },
                          delegate(Dictionary<string, object> reply) { plan = reply; });
                  }, 44)
                : Look.Pill(Say.Text(sending ? "deliver_sending" : "deliver_go"),
                            ok && !sending ? Look.Leaf : Look.MossLight,
                            ok && !sending ? Look.Ink : Look.Mist,
                            delegate
                            {
                                // The pill stays clickable even when drawn in the dimmed colours,
                                // so the handler checks the state again.
                                if (!ok || sending) return;
                                sending = true;
                                problem = null;
                                // Redrawn before the call so the button reads as sending and is
                                // dimmed while the worker runs.
                                Draw();
                                Run(delegate { HubClient.Deliver(config, alertId); return true; },
                                    delegate(bool _) { Delivered = true; Close(); });
                            }, 44);
            Button later = Look.Pill(Say.Text("cancel_deliver"), Look.Moss, Look.Paper,
                                     delegate { if (!sending) Close(); }, 44);
            later.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(later, 1);
            row.Children.Add(go);
            row.Children.Add(later);
            page.Children.Add(row);
        }

        private static FrameworkElement EmbarkRow(string embark)
        {
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock heading = Look.Label(Say.Format("deliver_has_id", embark), 13, Look.Mist);
            heading.VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(heading);
            // Declared before assignment so the click handler can reach the button it belongs to.
            Button copy = null;
            copy = Look.Pill(Say.Text("copy"), Look.MossLight, Look.Paper, delegate
            {
                // Clipboard.SetText can throw ExternalException when the clipboard cannot be
                // opened; the label then stays unchanged.
                try { Clipboard.SetText(embark); } catch (ExternalException) { return; }
                ((TextBlock)copy.Content).Text = Say.Text("copied");
            }, 32);
            copy.Margin = new Thickness(10, 0, 0, 0);
            copy.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(copy, 1);
            g.Children.Add(copy);
            return g;
        }

        private static UIElement Spaced(FrameworkElement element, double top)
        {
            // Replaces the whole margin, so any earlier margin on the element is lost.
            element.Margin = new Thickness(0, top, 0, 0);
            return element;
        }
    }
}
