/*
 * Draws the program's screens with sample data into PNG files, for `--render PATH [--en]`, with no
 * hub behind them: the sign-in and code pages, home, settings and account, the editor's three
 * pages, a shop being connected, the delivery dialog, test rings in each style, the look previews
 * and the widget. Each window is shown off-screen, left to settle on the dispatcher for a moment
 * so layout and animations run, then its content is rendered with RenderTargetBitmap and saved
 * with PngBitmapEncoder. Nothing is saved to the config: every save callback here is a no-op.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SirenDesktop
{
    public static class Snapshots
    {
        public static void Draw(string path, string lang)
        {
            Directory.CreateDirectory(path);
            // The application makes pack:// addresses, and so the fonts, resolvable.
            new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // The tray is built first, because it reads the saved language, which the snapshot's
            // own then replaces; its rings stay silent.
            var tray = new Tray(false);
            Say.Language = lang;
            Sounds.SetVolume(0);

            IDictionary<string, object> Words(string fa, string en) => new Dictionary<string, object> { { "fa", fa }, { "en", en } };
            var shop = new Template
            {
                Id = "woocommerce", Group = "news", Icon = "cart", Kind = "api",
                Name = Words("فروشگاه", "Shop"), Connect = Words("اتصال فروشگاه", "Connect the shop"),
                Fields = { new FormField { To = "target.url", Type = "text", Label = Words("نشانی فروشگاه", "Shop address") } },
            };
            var site = new Template
            {
                Id = "site", Group = "watch", Icon = "globe", Kind = "monitor", WatchType = "http", Style = "alarm",
                Name = Words("سایت", "Website"),
                Fields = { new FormField { To = "target.url", Type = "text", Label = Words("نشانی", "Address") } },
            };
            var services = new List<Service>
            {
                new Service { Id = 1, Name = "Shop", Kind = "api", Style = "call", Template = "woocommerce", Key = "k1",
                    Url = "https://shop.example", Status = "", Secrets = { { "key", "abcd" } } },
                new Service { Id = 2, Name = "Website", Kind = "monitor", Type = "http", Style = "alarm", Template = "site",
                    Url = "https://site.example", Up = true, Status = "up" },
            };
            Action<Alert, string> answer = (_, __) => { };
            Action<Config> keep = _ => { };

            var signIn = new HomeWindow(new Config(), () => new List<Alert>(), () => true, answer, keep, tray.Test, tray.Preview);
            Save(signIn, path, "sign_in");
            signIn.ShowSignIn("09120000000");
            Save(signIn, path, "sign_in_code");
            signIn.Close();

            var home = new HomeWindow(new Config { Token = "sample" }, () => new List<Alert>(), () => true, answer, keep, tray.Test, tray.Preview);
            home.ShowServices(services);
            Save(home, path, "home");
            home.ShowTab(1);
            Save(home, path, "settings");
            home.ShowAccount(new Account { Phone = "09120000000", Beta = true, Limit = 5, Used = 2 });
            Save(home, path, "account");
            var catalog = new List<Template> { shop, site };
            home.ShowShop(catalog, services[0], true, false);
            Save(home, path, "shop");
            for (int page = 0; page < 3; page++)
            {
                home.ShowEditor(services[1], page);
                Save(home, path, "editor_" + page);
            }
            home.Close();

            var deliver = new DeliverWindow(null, new Config { Token = "sample" }, 1, new Dictionary<string, object>
            {
                { "ok", true }, { "embark_id", "Siren#1234" }, { "messages", new object[] { "Order 1042: 2 items" } },
            });
            Save(deliver, path, "deliver");
            deliver.Close();

            // The tray shows its own cards; the newest test card has the lowest id.
            foreach (var style in new[] { "call", "alarm", "notify" })
            {
                tray.Test(style, services[0]);
                Save(Cards().First(), path, "ring_" + style);
            }
            foreach (var shape in new[] { "island", "corner", "top", "mini" })
            {
                tray.Preview(shape);
                Save(Cards().First(), path, "look_" + shape);
            }

            Save(new WidgetWindow(new Config(), keep), path, "widget");
        }

        private static IEnumerable<RingWindow> Cards()
        {
            return Application.Current.Windows.OfType<RingWindow>().OrderBy(card => card.Alert.Id);
        }

        /// <summary>Shows the window off-screen unless it is already up, lets it settle, and
        /// writes its content as NAME.png in the folder.</summary>
        private static void Save(Window window, string folder, string name)
        {
            if (!window.IsVisible)
            {
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.ShowActivated = false;
                window.Left = window.Top = -10000;
                window.Show();
            }
            Settle();
            var content = (FrameworkElement)window.Content;
            var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(content.ActualWidth)),
                Math.Max(1, (int)Math.Ceiling(content.ActualHeight)), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(content);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bitmap));
            using (var file = File.Create(Path.Combine(folder, name + ".png"))) png.Save(file);
        }

        /// <summary>Runs the dispatcher for a second, so layout, Loaded handlers and the opening
        /// animations have happened before the picture is taken.</summary>
        private static void Settle()
        {
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (_, __) => { timer.Stop(); frame.Continue = false; };
            timer.Start();
            Dispatcher.PushFrame(frame);
        }
    }
}
