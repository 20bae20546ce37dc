/*
 * Keeps the app's settings for the current Windows account in a JSON file under Home, with the
 * sign-in token sealed by DPAPI to that user. Load starts from the field defaults, overlays
 * whatever the file holds, and keeps those defaults when reading, parsing or unsealing fails with
 * one of the caught errors, so it returns a usable object instead of throwing for them. Save
 * writes every field back in one go, sealing the token and turning NaN widget positions into JSON
 * null, which Load reads back as NaN. Log appends timestamped lines to a file beside the settings
 * and is also called from HubClient.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace SirenDesktop
{
    /// <summary>
    /// What the app remembers about this PC between runs.
    ///
    /// It lives in %LOCALAPPDATA%, one person per Windows account.
    ///
    /// The token is kept in the file only after Windows has sealed it to
    /// this account with DPAPI, so another account reading the file cannot
    /// read the token.
    /// </summary>
    public sealed class Config
    {
        /// <summary>
        /// Where this is kept. SIREN_HOME, when set, takes its place.
        /// </summary>
        public static readonly string Home =
            Environment.GetEnvironmentVariable("SIREN_HOME") ??
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SirenDesktop");

        /// <summary>
        /// Worked out on each use, so it always follows Home; with SIREN_HOME set, the file is
        /// config.json in that folder.
        /// </summary>
        private static string FilePath { get { return Path.Combine(Home, "config.json"); } }

        public string Url = "https://siren.example";
        /// <summary>
        /// Holds the plain token in memory; only the copy written to the file is sealed.
        /// </summary>
        public string Token = "";
        public string Language = "fa";
        public int Volume = 40;

        /// <summary>
        /// The shape an alert takes when it arrives.
        /// </summary>
        public string AlertLook = "island";

        public bool Widget;
        /// <summary>Where the pinned widget was left. NaN means "wherever Windows puts it".</summary>
        public double WidgetX = double.NaN;
        public double WidgetY = double.NaN;
        /// <summary>
        /// Maps a key to an alert look string; Load copies only the entries whose value is a string
        /// and skips the rest.
        /// </summary>
        public Dictionary<string, string> Own = new Dictionary<string, string>();

        /// <summary>
        /// True once there is an address and a token to connect with.
        /// </summary>
        public bool Ready { get { return Url.Length > 0 && Token.Length > 0; } }

        public static Config Load()
        {
            // Any caught error below stops reading partway, and this object is still returned;
            // Load never returns null.
            var config = new Config();
            try
            {
                var raw = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                    File.ReadAllText(FilePath));

                // url, language, volume and token are read with the indexer, so a file lacking any
                // of them throws KeyNotFoundException; the catch then keeps what was already
                // assigned and the defaults for everything after it, the token included.
                config.Url = raw["url"] as string ?? config.Url;
                config.Language = raw["language"] as string ?? config.Language;
                config.Volume = Convert.ToInt32(raw["volume"], CultureInfo.InvariantCulture);

                object shape;
                if (raw.TryGetValue("shape", out shape) && shape is string) config.AlertLook = (string)shape;

                object pinned;
                if (raw.TryGetValue("widget", out pinned) && pinned is bool) config.Widget = (bool)pinned;

                object x;
                // A null that Save wrote for a NaN position is skipped here, so the field stays
                // NaN.
                if (raw.TryGetValue("widget_x", out x) && x != null) config.WidgetX = Convert.ToDouble(x, CultureInfo.InvariantCulture);
                object y;
                if (raw.TryGetValue("widget_y", out y) && y != null) config.WidgetY = Convert.ToDouble(y, CultureInfo.InvariantCulture);

                object own;
                if (raw.TryGetValue("own", out own) && own is IDictionary<string, object>)
                    foreach (var pair in (IDictionary<string, object>)own)
                    {
                        var look = pair.Value as string;
                        if (look != null) config.Own[pair.Key] = look;
                    }

                var token = raw["token"] as string;
                if (!String.IsNullOrEmpty(token))
                {
                    // DPAPI throws here if this account can no longer open it,
                    // which leaves the device signed out.
                    var sealed_ = Convert.FromBase64String(token);
                    // Unsealing uses no extra entropy, matching Save, so the two calls must change
                    // together.
                    config.Token = Encoding.UTF8.GetString(
                        ProtectedData.Unprotect(sealed_, null, DataProtectionScope.CurrentUser));
                }
            }
            catch (Exception error) when (error is IOException || error is ArgumentException || error is KeyNotFoundException
                || error is CryptographicException || error is FormatException || error is InvalidOperationException)
            {
                Log("config not read: " + error.GetType().Name);
            }
            return config;
        }

        public void Save()
        {
            // Errors from sealing or writing are not caught here and reach the caller.
            Directory.CreateDirectory(Home);

            // Empty in means empty out. Sealing "" writes a non-empty ciphertext,
            // and Ready would then read a signed-out device as signed in.
            var sealed_ = Token.Length == 0
                ? ""
                : Convert.ToBase64String(ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(Token), null, DataProtectionScope.CurrentUser));

            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "url", Url },
                { "token", sealed_ },
                { "language", Language },
                { "volume", Volume },
                { "own", Own },
                { "shape", AlertLook },
                { "widget", Widget },
                { "widget_x", Double.IsNaN(WidgetX) ? (object)null : WidgetX },
                { "widget_y", Double.IsNaN(WidgetY) ? (object)null : WidgetY },
            }));
        }

        public static void Log(string text)
        {
            // Never let logging take the app down or slow the alert path.
            try
            {
                Directory.CreateDirectory(Home);
                // Each line is the local time to the second, a space and the text, ending in a
                // bare newline.
                File.AppendAllText(Path.Combine(Home, "siren.log"),
                    String.Format("{0:yyyy-MM-dd HH:mm:ss} {1}\n", DateTime.Now, text));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }
    }
}
