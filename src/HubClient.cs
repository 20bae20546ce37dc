/*
 * Talks to the alerting server over HTTP: an instance keeps one long-lived stream on a background
 * thread, and static methods make one-off requests for sign-in, pairing, account, services,
 * templates, alerts and billing. Run reads one JSON message per line, raises Hello, Received and
 * Connected on that thread, then backs off and reopens when the stream ends. Reconnect swaps the
 * config under a lock, aborts the open request and signals wake so Run starts again at once.
 * Requests build their address by trimming a trailing slash from the configured URL and read
 * replies through Read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SirenDesktop
{
    /// <summary>
    /// Keeps one standing request open to /v1/stream and reopens it when the
    /// network drops. Everything that comes back is marshalled to the WPF
    /// dispatcher by whoever subscribes; this class knows about sockets,
    /// not UI.
    /// </summary>
    public sealed class HubClient
    {
        /// <summary>
        /// Filled in as a side effect of Templates and left empty until that has run.
        /// </summary>
        public static string TermsVersion = "";
        public static string TermsUrl = "";
        /// <summary>
        /// Guards stream and aborted, plus the config swap in Reconnect, between the hub thread and
        /// callers.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Lets Reconnect cut short any wait in Run; being auto-reset, one Set releases one wait.
        /// </summary>
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private Config config;
        private HttpWebRequest stream;
        /// <summary>
        /// Set by Reconnect just before it aborts, so Run can tell a requested switch from a
        /// network failure; Run clears it when it opens a request from the current config and again
        /// after reading it.
        /// </summary>
        private bool aborted;

        public event Action<HashSet<long>> Hello;
        public event Action<Alert> Received;
        public event Action<bool> Connected;

        public HubClient(Config config)
        {
            this.config = config;
        }

        public void Start()
        {
            // Each call starts another thread running its own loop, so this is meant to be called
            // once.
            new Thread(Run) { IsBackground = true, Name = "hub" }.Start();
        }

        /// <summary>
        /// Drop whatever stream is open and open a new one with the new
        /// settings.
        /// </summary>
        public void Reconnect(Config changed)
        {
            lock (gate)
            {
                config = changed;
                // aborted goes true before Abort, so when GetResponse or ReadLine throws in Run,
                // the catch already sees the switch and logs nothing.
                aborted = true;
                if (stream != null) stream.Abort();
            }

            // Wakes Run if it is parked on an unready config or in a backoff wait.
            wake.Set();
        }

        HttpWebRequest Open(string path, string method)
        {
            var request = (HttpWebRequest)WebRequest.Create(config.Url.TrimEnd('/') + path);
            request.Method = method;
            request.Headers["Authorization"] = "Bearer " + config.Token;
            return request;
        }

        void Run()
        {
            var json = new JavaScriptSerializer();
            // Backoff in milliseconds after a failure: 2000, 4000, 8000, 16000, then capped at
            // 30000; every line received resets it to 2000.
            var wait = 2000;

            while (true)
            {
                // Without an address and token, wait up to three seconds or until Reconnect
                // signals, then check again.
                if (!config.Ready) { wake.WaitOne(3000); continue; }

                bool closing;
                try
                {
                    var opened = config;
                    var request = Open("/v1/stream", "GET");
                    // Longer than the server's keep-alive, so silence means
                    // the link is gone rather than that nothing has happened.
                    request.Timeout = 30000;
                    // Timeout bounds getting the response; ReadWriteTimeout bounds each read of
                    // the open stream.
                    request.ReadWriteTimeout = 65000;

                    lock (gate)
                    {
                        // Publishing the request under the lock lets Reconnect abort exactly this
                        // one; one built from a config that Reconnect has since replaced is
                        // aborted here, so the loop goes straight round to the new one.
                        stream = request;
                        if (config != opened) request.Abort(); else aborted = false;
                    }

                    using (var response = request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            wait = 2000;
                            var message = json.Deserialize<Dictionary<string, object>>(line);

                            // Messages whose type is some other value fall through and are
                            // ignored.
                            switch (message["type"] as string)
                            {
                                case "hello":
                                    // open lists the ids the server still has open, turned into a
                                    // set of longs.
                                    if (Hello != null)
                                        Hello(new HashSet<long>(((IEnumerable)message["open"]).Cast<object>()
                                            .Select(id => Convert.ToInt64(id, CultureInfo.InvariantCulture))));
                                    // Connected(true) is raised only on hello, not when the HTTP
                                    // response arrives.
                                    if (Connected != null) Connected(true);
                                    break;
                                case "alert":
                                    if (Received != null)
                                        Received(Alert.From((IDictionary<string, object>)message["alert"]));
                                    break;
                            }
                        }
                    }
                }
                catch (Exception error) when (error is WebException || error is IOException
                    || error is InvalidOperationException || error is ArgumentException)
                {
                    // Abort() from Reconnect is how a switch lands - expected.
                    lock (gate)
                        if (!aborted) Config.Log("stream ended: " + error.Message);
                }

                lock (gate)
                {
                    // Reading and clearing the flag together counts a switch once.
                    closing = aborted;
                    aborted = false;
                }

                // Raised after every pass, including one that never reached hello.
                if (Connected != null) Connected(false);

                // A switch is not a failure to come back from: try straight away.
                if (closing)
                {
                    wait = 2000;
                    // Clears the signal Reconnect left behind so it cannot cut short a later
                    // backoff wait.
                    wake.Reset();
                }
                else
                {
                    wake.WaitOne(wait);
                    wait = Math.Min(wait * 2, 30000);
                }
            }
        }

        public static void StartSignIn(string url, string phone)
        {
            // Sends no token; the reply is read and dropped.
            Post(url, "/v1/auth/start", null, new Dictionary<string, object> { { "phone", phone } });
        }

        /// <summary>Returns the token the server issued for this phone.</summary>
        public static string FinishSignIn(string url, string phone, string code)
        {
            // The machine name is sent as the device name; a reply without a string token makes
            // the lookup or cast throw.
            var result = Post(url, "/v1/auth/verify", null,
                new Dictionary<string, object> { { "phone", phone }, { "code", code }, { "name", Environment.MachineName } });
            return (string)result["token"];
        }

        public static Account Account(Config config)
        {
            var request = (HttpWebRequest)WebRequest.Create(config.Url.TrimEnd('/') + "/v1/account");
            request.Headers["Authorization"] = "Bearer " + config.Token;
            request.Timeout = 15000;
            // A non-success status surfaces as a WebException from GetResponse, as with every
            // request here.
            using (var response = request.GetResponse()) return SirenDesktop.Account.From(Read(response));
        }

        /// <summary>
        /// Tells the server this device is signing out; a failure is ignored.
        /// </summary>
        public static void SignOut(Config config)
        {
            try
            {
                // Only WebException is swallowed; the body is an empty JSON object.
                Post(config.Url, "/v1/auth/signout", config.Token, new Dictionary<string, object>());
            }
            catch (WebException) { }
        }

        /// <summary>
        /// Returns the address of the payment page.
        /// </summary>
        public static string StartPayment(Config config)
        {
            var result = Post(config.Url, "/v1/billing/start", config.Token, new Dictionary<string, object>());
            // Gives null when url is present but not a string; a missing url throws.
            return result["url"] as string;
        }

        /// <summary>
        /// Asks the server to ring one service as a test.
        /// </summary>
        public static void TestRing(Config config, long id)
        {
            // The id goes into the path; the reply is read and dropped.
            Post(config.Url, "/v1/sources/" + id + "/test", config.Token, new Dictionary<string, object>());
        }

        /// <summary>Whether a 403 says the beta is full.</summary>
        public static bool BetaFull(WebException error)
        {
            // Only a 403 whose body parses and holds beta_full as a real bool true counts; any
            // error reading the body gives false.
            if (Status(error) != 403) return false;
            try
            {
                object flag;
                return Read(error.Response).TryGetValue("beta_full", out flag)
                    && flag is bool && (bool)flag;
            }
            catch (Exception) { return false; }
        }

        public static int Status(WebException error)
        {
            var response = error.Response as HttpWebResponse;
            // 0 means no HTTP response came back, as with a timeout or a failed connection.
            return response == null ? 0 : (int)response.StatusCode;
        }

        /// <summary>
        /// POST JSON and read the JSON back.
        /// </summary>
        internal static Dictionary<string, object> Post(string url, string path, string token,
            Dictionary<string, object> body)
        {
            var request = (HttpWebRequest)WebRequest.Create(url.TrimEnd('/') + path);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = 15000;
            // A null token leaves the Authorization header off, as the sign-in calls need.
            if (token != null) request.Headers["Authorization"] = "Bearer " + token;

            var encoded = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
            // The body is written before GetResponse, which then sends the request and waits for
            // the reply.
            using (var stream = request.GetRequestStream()) stream.Write(encoded, 0, encoded.Length);

            using (var response = request.GetResponse()) return Read(response);
        }

        public static string Claim(string url, string code)
        {
            // Trades a pairing code for a token with no Authorization header, sending the machine
            // name as the device name.
            var request = (HttpWebRequest)WebRequest.Create(url.TrimEnd('/') + "/v1/pair/claim");
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = 15000;

            var encoded = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(
                new Dictionary<string, object> { { "code", code }, { "name", Environment.MachineName } }));
            using (var stream = request.GetRequestStream()) stream.Write(encoded, 0, encoded.Length);

            using (var response = request.GetResponse()) return (string)Read(response)["token"];
        }

        /// <summary>A pairing code to read out to whoever has the phone.</summary>
        public static (string, int) Pair(Config config)
        {
            var request = (HttpWebRequest)WebRequest.Create(config.Url.TrimEnd('/') + "/v1/pair");
            request.Method = "POST";
            request.Headers["Authorization"] = "Bearer " + config.Token;
            // There is no body, so the length is set to zero before sending.
            request.ContentLength = 0;
            request.Timeout = 15000;

            using (var response = request.GetResponse())
            {
                var result = Read(response);
                // Returns the code and the server's expires_in number as a pair.
                return ValueTuple.Create((string)result["code"],
                    Convert.ToInt32(result["expires_in"], CultureInfo.InvariantCulture));
            }
        }

        public static List<Service> Services(Config config)
        {
            var request = (HttpWebRequest)WebRequest.Create(config.Url.TrimEnd('/') + "/v1/sources");
            request.Headers["Authorization"] = "Bearer " + config.Token;
            request.Timeout = 15000;

            using (var response = request.GetResponse())
                return ((IEnumerable)Read(response)["sources"]).Cast<IDictionary<string, object>>().Select(Service.From).ToList();
        }

        /// <summary>
        /// The things an alert can be about, along with the current terms.
        /// </summary>
        public static List<Template> Templates(Config config)
        {
            var request = (HttpWebRequest)WebRequest.Create(config.Url.TrimEnd('/') + "/v1/templates");
            request.Headers["Authorization"] = "Bearer " + config.Token;
            request.Timeout = 15000;

            using (var response = request.GetResponse())
            {
                var reply = Read(response);
                object version;
                TermsVersion = reply.TryGetValue("terms_version", out version) ? (version as string ?? "") : "";
                object url;
                TermsUrl = reply.TryGetValue("terms_url", out url) ? (url as string ?? "") : config.Url.TrimEnd('/') + "/terms";
                return ((IEnumerable)reply["templates"]).Cast<IDictionary<string, object>>().Select(Template.From).ToList();
            }
        }

        public static string ConnectUrl(Config config, long id)
        {
            // Posts with an empty body for one service and returns the reply's url, or null when
            // it is not a string.
            var request = (HttpWebRequest)WebRequest.Create(config.Url.TrimEnd('/') + "/v1/sources/" + id + "/connect");
            request.Method = "POST";
            request.Headers["Authorization"] = "Bearer " + config.Token;
            request.ContentLength = 0;
            request.Timeout = 15000;

            using (var response = request.GetResponse()) return Read(response)["url"] as string;
        }

        /// <summary>Create a service when Id is zero, change it otherwise.</summary>
        public static Service Save(Config config, Service service)
        {
            // The delivery follows the style: an alarm retries every snooze
            // interval, a call rings once, a message is just a message.
            var rules = new Dictionary<string, object>
            {
                { "style", service.Style },
                { "about", service.About },
                { "link", service.Link },
                { "done_label", service.DoneLabel },
                { "snooze_label", service.SnoozeLabel },
                { "snooze_minutes", service.SnoozeMinutes },
                { "sound", service.Sound ?? "" },
                { "paused", service.Stopped },
            };
            // off is sent only when set, as an array.
            if (service.Off != null) rules["off"] = service.Off.ToArray();

            if (service.Style == "alarm")
            {
                // The retry gap is the snooze interval in seconds, at least one minute: 5 gives
                // 300, and 0 or below gives 60.
                rules["retry_seconds"] = Math.Max(1, service.SnoozeMinutes) * 60;
                rules["ring_seconds"] = 60;
            }
            else if (service.Style == "call")
            {
                rules["retry_seconds"] = 0;
                rules["ring_seconds"] = 45;
            }
            else
            {
                // Any other style sends no ring_seconds at all.
                rules["retry_seconds"] = 0;
            }

            var body = new Dictionary<string, object> { { "name", service.Name }, { "rules", rules } };

            // A template is sent only when creating.
            if (service.Id == 0 && !String.IsNullOrEmpty(service.Template)) body["template"] = service.Template;
            // Consent goes out whenever it is non-empty, on create and change alike.
            if (!String.IsNullOrEmpty(service.Consent)) body["consent"] = service.Consent;

            // Only secrets with non-empty values are sent; if none remain, the secrets key is left
            // out.
            var secrets = service.NewSecrets.Where(pair => pair.Value.Length > 0)
                .ToDictionary(pair => pair.Key, pair => (object)pair.Value);
            if (secrets.Count > 0) body["secrets"] = secrets;

            // Only monitor services carry a target: http sends url and keyword, gateway sends
            // gateway, and every other type sends host and port.
            if (service.Kind == "monitor")
            {
                body["target"] = service.Type == "http"
                    ? (object)new Dictionary<string, object> { { "url", service.Url }, { "keyword", service.Keyword ?? "" } }
                    : service.Type == "gateway"
                    ? (object)new Dictionary<string, object> { { "gateway", service.Gateway ?? "" } }
                    : (object)new Dictionary<string, object> { { "host", service.Host }, { "port", service.Port } };
            }

            // Id 0 becomes POST /v1/sources and any other id PUT /v1/sources/{id}; the server's
            // copy of the service is returned.
            var creating = service.Id == 0;
            var request = (HttpWebRequest)WebRequest.Create(config.Url.TrimEnd('/')
                + (creating ? "/v1/sources" : "/v1/sources/" + service.Id));
            request.Method = creating ? "POST" : "PUT";
            request.Headers["Authorization"] = "Bearer " + config.Token;
            request.ContentType = "application/json";
            request.Timeout = 15000;

            var encoded = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
            using (var stream = request.GetRequestStream()) stream.Write(encoded, 0, encoded.Length);
            using (var response = request.GetResponse()) return Service.From(Read(response));
        }

        public static void Delete(Config config, long id)
        {
            var request = (HttpWebRequest)WebRequest.Create(config.Url.TrimEnd('/') + "/v1/sources/" + id);
            request.Method = "DELETE";
            request.Headers["Authorization"] = "Bearer " + config.Token;
            request.Timeout = 15000;
            // The response is only closed; success means GetResponse did not throw.
            using (request.GetResponse()) { }
        }

        /// <summary>The "error" a refused request carries, or null.</summary>
        public static string Reason(WebException error)
        {
            // null also covers an unreadable body, a missing error key and a non-string value.
            if (error.Response == null) return null;
            try
            {
                object reason;
                return Read(error.Response).TryGetValue("error", out reason) ? reason as string : null;
            }
            catch (Exception) { return null; }
        }

        public static Dictionary<string, object> DeliverPlan(Config config, long id)
        {
            var request = (HttpWebRequest)WebRequest.Create(
                config.Url.TrimEnd('/') + string.Format("/v1/alerts/{0}/deliver", id));
            request.Headers["Authorization"] = "Bearer " + config.Token;
            // Same path as Deliver but a GET with its own timeout, returning the reply as a raw
            // dictionary.
            request.Timeout = 45000;
            using (var response = request.GetResponse()) return Read(response);
        }

        public static void Deliver(Config config, long id)
        {
            var request = (HttpWebRequest)WebRequest.Create(
                config.Url.TrimEnd('/') + string.Format("/v1/alerts/{0}/deliver", id));
            request.Method = "POST";
            request.Headers["Authorization"] = "Bearer " + config.Token;
            request.ContentType = "application/json";
            // Both timeouts are 90 seconds, twice DeliverPlan's, and the body is an empty JSON
            // object with its length set.
            request.Timeout = 90000;
            request.ReadWriteTimeout = 90000;
            var encoded = Encoding.UTF8.GetBytes("{}");
            request.ContentLength = encoded.Length;
            using (var stream = request.GetRequestStream()) stream.Write(encoded, 0, encoded.Length);

            using (request.GetResponse()) { }
        }

        /// <summary>
        /// The latest alerts.
        /// </summary>
        public static List<Alert> Recent(Config config)
        {
            var request = (HttpWebRequest)WebRequest.Create(config.Url.TrimEnd('/') + "/v1/alerts");
            request.Headers["Authorization"] = "Bearer " + config.Token;
            request.Timeout = 15000;

            using (var response = request.GetResponse())
                return ((IEnumerable)Read(response)["alerts"])
                    .Cast<IDictionary<string, object>>().Select(Alert.From).ToList();
        }

        static Dictionary<string, object> Read(WebResponse response)
        {
            // Reads the whole body as one JSON object; a body that is not one makes the serializer
            // throw.
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
        }

        public void Answer(long id, string action, int? minutes = null)
        {
            // Runs on its own background thread, so the call returns at once and the caller never
            // learns the outcome.
            new Thread(() =>
            {
                // Up to four attempts with a three-second pause after each WebException, the last
                // included, so a lasting failure ends after about 12 seconds of pauses plus
                // request time.
                for (var tries = 0; tries < 4; tries++)
                {
                    try
                    {
                        // Open reads the config on each attempt, so a retry after Reconnect goes
                        // to the new server.
                        var request = Open(string.Format("/v1/alerts/{0}/{1}", id, action), "POST");
                        request.Timeout = 15000;
                        // For id 7, action "snooze" and 10 minutes this posts {"minutes": 10} to
                        // /v1/alerts/7/snooze; without minutes the body is {}.
                        var encoded = Encoding.UTF8.GetBytes(
                            minutes.HasValue ? "{\"minutes\": " + minutes.Value + "}" : "{}");
                        request.ContentType = "application/json";
                        request.ContentLength = encoded.Length;
                        using (var stream = request.GetRequestStream()) stream.Write(encoded, 0, encoded.Length);
                        using (request.GetResponse()) { }
                        return;
                    }
                    catch (WebException error)
                    {
                        Config.Log(string.Format("answer failed, try {0}: {1}", tries + 1, error.Message));
                        Thread.Sleep(3000);
                    }
                }
            }) { IsBackground = true }.Start();
        }
    }
}
