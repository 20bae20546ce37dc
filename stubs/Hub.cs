/*
 * STAND-IN for the alert hub server, which cannot be had: a small HTTP server on 127.0.0.1 with
 * in-memory state, serving the calls the desktop app makes (src/HubClient.cs, Tray.cs, Receipts.cs).
 * Sign-in codes are printed to the console instead of sent by SMS; payments are off. It is a tool
 * for trying the app and for the tests, not the real service.
 *
 *   mono stubs/bin/Release/net48/SirenHub.exe PORT    then    SirenDesktop.exe --connect http://127.0.0.1:PORT TOKEN
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SirenHub
{
    public sealed class Hub
    {
        /// <summary>How many phones may sign in; the next gets a 403 with beta_full.</summary>
        public int Seats = 100;
        /// <summary>Services an account may keep before a create is refused with 402.</summary>
        public const int Limit = 3;
        /// <summary>"alert id kind" for every receipt, in arrival order.</summary>
        public readonly List<string> Receipts = new List<string>();
        /// <summary>The last code sent to each phone; read by the tests in place of a text message.</summary>
        public readonly Dictionary<string, string> Codes = new Dictionary<string, string>();

        readonly object gate = new object();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly Random random = new Random();
        readonly HttpListener listener = new HttpListener();
        readonly HashSet<string> phones = new HashSet<string>();
        // token -> (phone, signed in by SMS rather than paired)
        readonly Dictionary<string, (string phone, bool owner)> tokens = new Dictionary<string, (string, bool)>();
        readonly Dictionary<string, (string phone, DateTime until)> pairs = new Dictionary<string, (string, DateTime)>();
        readonly Dictionary<string, (string phone, long id)> links = new Dictionary<string, (string, long)>();
        readonly List<(string phone, Dictionary<string, object> source)> sources = new List<(string, Dictionary<string, object>)>();
        readonly List<(string phone, Dictionary<string, object> alert)> alerts = new List<(string, Dictionary<string, object>)>();
        readonly List<(string phone, BlockingCollection<string> lines)> streams = new List<(string, BlockingCollection<string>)>();
        long nextSource = 1, nextAlert = 1;
        public string Url { get; private set; }

        public static void Main(string[] args)
        {
            var hub = new Hub();
            hub.Start(args.Length > 0 ? int.Parse(args[0]) : 8765);
            Console.WriteLine("hub on " + hub.Url + " ; owner token: " + hub.Token("owner", true));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port)
        {
            Url = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            new Thread(() => { while (true) { var c = listener.GetContext(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
            // Snoozed alerts come back ringing harder once their time is up.
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(1000);
                    lock (gate)
                        foreach (var (phone, alert) in alerts.Where(a => (string)a.alert["state"] == "snoozed" && (double)a.alert["next_ring"] <= Now).ToList())
                        {
                            alert["state"] = "ringing"; alert["ring_seq"] = (int)alert["ring_seq"] + 1; alert["next_ring"] = null;
                            Push(phone, alert);
                        }
                }
            }) { IsBackground = true }.Start();
        }

        public string Token(string phone, bool owner)
        {
            var token = Guid.NewGuid().ToString("N");
            lock (gate) { phones.Add(phone); tokens[token] = (phone, owner); }
            return token;
        }

        static double Now { get { return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; } }

        sealed class Refusal : Exception
        {
            public readonly int Status; public readonly Dictionary<string, object> Body;
            public Refusal(int status, string error, bool betaFull = false) : base(error)
            {
                Status = status;
                Body = new Dictionary<string, object> { { "error", error } };
                if (betaFull) Body["beta_full"] = true;
            }
        }

        void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            int status = 200;
            object reply;
            try
            {
                var parts = request.Url.AbsolutePath.Trim('/').Split('/');
                string text;
                using (var reader = new System.IO.StreamReader(request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
                var body = text.Trim().Length > 0 ? json.Deserialize<Dictionary<string, object>>(text) : new Dictionary<string, object>();
                if (parts[0] == "connect" && parts.Length == 2) { reply = Link(parts[1]); }
                else if (parts[0] == "terms") { reply = "<html><body>Terms of this stand-in hub, version 1: nothing is kept after it stops.</body></html>"; }
                else if (request.HttpMethod == "GET" && request.Url.AbsolutePath == "/v1/stream") { Stream(Caller(request).phone, response); return; }
                else lock (gate) reply = Route(request.HttpMethod, string.Join("/", parts.Skip(1)), parts, body, request);
            }
            catch (Refusal refusal) { status = refusal.Status; reply = refusal.Body; }
            catch (Exception error) { status = 400; reply = new Dictionary<string, object> { { "error", error.Message } }; }
            Console.WriteLine("{0} {1} -> {2}", request.HttpMethod, request.Url.AbsolutePath, status);
            var bytes = Encoding.UTF8.GetBytes(reply as string ?? json.Serialize(reply));
            response.StatusCode = status;
            response.ContentType = reply is string ? "text/html; charset=utf-8" : "application/json";
            try { response.OutputStream.Write(bytes, 0, bytes.Length); response.Close(); } catch (Exception) { }
        }

        (string phone, bool owner) Caller(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"] ?? "";
            lock (gate)
                if (header.StartsWith("Bearer ") && tokens.TryGetValue(header.Substring(7), out var who)) return who;
            throw new Refusal(401, "sign in first");
        }

        object Route(string method, string path, string[] parts, Dictionary<string, object> body, HttpListenerRequest request)
        {
            switch (method + " " + path)
            {
                case "POST auth/start":
                {
                    var phone = body.TryGetValue("phone", out var p) ? p as string ?? "" : "";
                    if (phone.Length < 4 || !phone.TrimStart('+').All(char.IsDigit)) throw new Refusal(400, "phone number is not valid");
                    if (!phones.Contains(phone) && phones.Count >= Seats) throw new Refusal(403, "the beta is full", true);
                    Codes[phone] = random.Next(100000, 1000000).ToString();
                    Console.WriteLine("sign-in code for " + phone + ": " + Codes[phone]);
                    return new Dictionary<string, object> { { "sent", true } };
                }
                case "POST auth/verify":
                {
                    var phone = body["phone"] as string ?? "";
                    if (!Codes.TryGetValue(phone, out var code) || code != body["code"] as string) throw new Refusal(403, "wrong code");
                    Codes.Remove(phone);
                    return new Dictionary<string, object> { { "token", Token(phone, true) } };
                }
                case "POST pair/claim":
                {
                    var code = body["code"] as string ?? "";
                    if (!pairs.TryGetValue(code, out var pair) || pair.until < DateTime.UtcNow) throw new Refusal(403, "code is wrong or expired");
                    pairs.Remove(code);
                    return new Dictionary<string, object> { { "token", Token(pair.phone, false) } };
                }
                case "POST events":
                    return Event(body);
            }

            var (who, owner) = Caller(request);
            var mine = sources.Where(s => s.phone == who).Select(s => s.source).ToList();
            switch (method + " " + path)
            {
                case "POST auth/signout":
                    foreach (var token in tokens.Where(t => request.Headers["Authorization"] == "Bearer " + t.Key).Select(t => t.Key).ToList()) tokens.Remove(token);
                    return new Dictionary<string, object>();
                case "POST pair":
                {
                    var code = random.Next(100000, 1000000).ToString();
                    pairs[code] = (who, DateTime.UtcNow.AddMinutes(10));
                    return new Dictionary<string, object> { { "code", code }, { "expires_in", 600 } };
                }
                case "GET account":
                    return new Dictionary<string, object>
                    {
                        { "phone", who }, { "owner", owner }, { "premium", false }, { "can_pay", false }, { "beta", true },
                        { "plan_until", null }, { "limit", Limit }, { "used", mine.Count }, { "price", 0 }, { "days", 30 },
                    };
                case "POST billing/start":
                    throw new Refusal(503, "payments are off on this hub");
                case "GET templates":
                    return new Dictionary<string, object> { { "templates", Templates() }, { "terms_version", "1" }, { "terms_url", Url + "/terms" } };
                case "GET sources":
                    return new Dictionary<string, object> { { "sources", mine } };
                case "POST sources":
                {
                    if (mine.Count >= Limit) throw new Refusal(402, "this plan keeps " + Limit + " services");
                    var template = Templates().FirstOrDefault(t => (string)t["id"] == (body.TryGetValue("template", out var id) ? id as string : "webhook"))
                        ?? throw new Refusal(400, "no such template");
                    var source = new Dictionary<string, object>
                    {
                        { "id", nextSource++ }, { "key", Guid.NewGuid().ToString("N") }, { "kind", template["kind"] },
                        { "template", template["id"] }, { "secrets", new Dictionary<string, object>() }, { "paused", false }, { "setup", new object[0] },
                    };
                    sources.Add((who, source));
                    return Change(source, body);
                }
                case "GET alerts":
                    return new Dictionary<string, object> { { "alerts", alerts.Where(a => a.phone == who).Select(a => a.alert).Reverse().Take(50).ToList() } };
            }

            // Paths with an id: /v1/sources/{id}[/test|/connect] and /v1/alerts/{id}/{action}.
            long number = parts.Length > 2 && long.TryParse(parts[2], out var n) ? n : throw new Refusal(404, "not found");
            var action = method + " " + parts[1] + (parts.Length > 3 ? "/" + parts[3] : "");
            if (parts[1] == "sources")
            {
                var source = mine.FirstOrDefault(s => (long)s["id"] == number) ?? throw new Refusal(404, "no such service");
                switch (action)
                {
                    case "PUT sources": return Change(source, body);
                    case "DELETE sources": sources.RemoveAll(s => s.source == source); return new Dictionary<string, object>();
                    case "POST sources/test":
                        return Raise(who, source, "Test ring", "A test from " + source["name"], null, null);
                    case "POST sources/connect":
                        var nonce = Guid.NewGuid().ToString("N");
                        links[nonce] = (who, number);
                        return new Dictionary<string, object> { { "url", Url + "/connect/" + nonce } };
                }
            }
            var alert = alerts.Where(a => a.phone == who).Select(a => a.alert).FirstOrDefault(a => (long)a["id"] == number)
                ?? throw new Refusal(404, "no such alert");
            switch (action)
            {
                case "POST alerts/done":
                    alert["state"] = "done"; alert["next_ring"] = null;
                    Push(who, alert);
                    return alert;
                case "POST alerts/snooze":
                    var minutes = body.TryGetValue("minutes", out var m) ? Convert.ToInt32(m) : (int)alert["snooze_minutes"];
                    alert["state"] = "snoozed"; alert["next_ring"] = Now + minutes * 60;
                    Push(who, alert);
                    return alert;
                case "POST alerts/receipt":
                    Receipts.Add(number + " " + body["kind"]);
                    return new Dictionary<string, object>();
                case "GET alerts/deliver":
                    return Plan(alert);
                case "POST alerts/deliver":
                    if (!(bool)Plan(alert)["ok"]) throw new Refusal(409, (string)Plan(alert)["problem"]);
                    alert["delivered"] = Now;
                    return new Dictionary<string, object> { { "ok", true } };
            }
            throw new Refusal(404, "not found");
        }

        /// <summary>Takes the name, rules, consent, secrets and target a create or change sends.</summary>
        Dictionary<string, object> Change(Dictionary<string, object> source, Dictionary<string, object> body)
        {
            source["name"] = body["name"] as string ?? "";
            source["rules"] = body["rules"];
            if (body.TryGetValue("consent", out var consent)) source["consent_version"] = consent;
            var secrets = (Dictionary<string, object>)source["secrets"];
            if (body.TryGetValue("secrets", out var given))
                foreach (var pair in (IDictionary<string, object>)given)
                {
                    var value = pair.Value as string ?? "";
                    secrets[pair.Key] = "…" + value.Substring(Math.Max(0, value.Length - 4));
                }
            if (body.TryGetValue("target", out var target))
            {
                var copy = new Dictionary<string, object>((IDictionary<string, object>)target);
                copy["type"] = copy.ContainsKey("url") ? "http" : copy.ContainsKey("gateway") ? "gateway" : "tcp";
                source["target"] = copy;
            }
            // Nothing is probed here: a monitor waits for its first check, an api service for its keys.
            source["health"] = new Dictionary<string, object>
            {
                { "up", null },
                { "status", (string)source["kind"] == "api" && secrets.Count == 0 ? "no keys yet" : (string)source["kind"] == "monitor" ? "checking" : "" },
            };
            return source;
        }

        /// <summary>The browser end of a connect link: the shop hands the hub a key for the service.</summary>
        string Link(string nonce)
        {
            lock (gate)
            {
                if (!links.TryGetValue(nonce, out var link)) throw new Refusal(404, "this link is used or unknown");
                links.Remove(nonce);
                var source = sources.First(s => s.phone == link.phone && (long)s.source["id"] == link.id).source;
                ((Dictionary<string, object>)source["secrets"])["token"] = "…" + random.Next(1000, 10000);
                ((Dictionary<string, object>)source["health"])["status"] = "";
                return "<html><body>Connected. You can close this page.</body></html>";
            }
        }

        /// <summary>POST /v1/events {key, title, body, link?, deliver?{embark_id, messages}} rings the service with that key.</summary>
        object Event(Dictionary<string, object> body)
        {
            var key = body.TryGetValue("key", out var k) ? k as string : null;
            var (phone, source) = sources.FirstOrDefault(s => (string)s.source["key"] == key);
            if (source == null) throw new Refusal(401, "unknown key");
            var rules = source["rules"] as IDictionary<string, object> ?? new Dictionary<string, object>();
            if (rules.TryGetValue("paused", out var paused) && paused is bool && (bool)paused) throw new Refusal(409, "service is paused");
            return Raise(phone, source, body["title"] as string ?? "", body.TryGetValue("body", out var b) ? b as string : "",
                body.TryGetValue("link", out var l) ? l as string : null, body.TryGetValue("deliver", out var d) ? d as IDictionary<string, object> : null);
        }

        Dictionary<string, object> Raise(string phone, Dictionary<string, object> source, string title, string text, string link, IDictionary<string, object> deliver)
        {
            var rules = source["rules"] as IDictionary<string, object> ?? new Dictionary<string, object>();
            object Rule(string name, object otherwise) => rules.TryGetValue(name, out var v) && v != null ? v : otherwise;
            var alert = new Dictionary<string, object>
            {
                { "id", nextAlert++ }, { "source", source["name"] }, { "source_id", source["id"] }, { "title", title }, { "body", text ?? "" },
                { "link", link }, { "state", "ringing" }, { "style", Rule("style", "call") }, { "sound", Rule("sound", "") },
                { "done_label", Rule("done_label", null) }, { "snooze_label", Rule("snooze_label", null) },
                { "snooze_minutes", Rule("snooze_minutes", 5) }, { "ring_seconds", Rule("ring_seconds", 45) }, { "ring_seq", 1 },
                { "next_ring", null }, { "created", Now }, { "actions", deliver != null ? new[] { "deliver" } : new string[0] }, { "deliver", deliver },
            };
            alerts.Add((phone, alert));
            Push(phone, alert);
            return alert;
        }

        static Dictionary<string, object> Plan(Dictionary<string, object> alert)
        {
            var deliver = alert["deliver"] as IDictionary<string, object>;
            var embark = deliver != null && deliver.TryGetValue("embark_id", out var e) ? e as string ?? "" : "";
            var messages = deliver != null && deliver.TryGetValue("messages", out var m) && m is IEnumerable list ? list.Cast<object>().ToArray() : new object[0];
            var problem = deliver == null ? "this alert has nothing to deliver" : embark.Length == 0 ? "no embark id" : messages.Length == 0 ? "no messages" : "";
            return new Dictionary<string, object> { { "ok", problem.Length == 0 }, { "embark_id", embark }, { "messages", messages }, { "problem", problem } };
        }

        void Push(string phone, Dictionary<string, object> alert)
        {
            var line = json.Serialize(new Dictionary<string, object> { { "type", "alert" }, { "alert", alert } });
            foreach (var stream in streams.Where(s => s.phone == phone)) stream.lines.Add(line);
        }

        /// <summary>One JSON object per line: hello with the open ids, then alerts, and a ping every 20 s.</summary>
        void Stream(string phone, HttpListenerResponse response)
        {
            var lines = new BlockingCollection<string>();
            lock (gate)
            {
                streams.Add((phone, lines));
                lines.Add(json.Serialize(new Dictionary<string, object>
                {
                    { "type", "hello" },
                    { "open", alerts.Where(a => a.phone == phone && (string)a.alert["state"] != "done").Select(a => a.alert["id"]).ToList() },
                }));
            }
            response.SendChunked = true;
            response.ContentType = "application/x-ndjson";
            try
            {
                while (true)
                {
                    var line = lines.TryTake(out var next, 20000) ? next : "{\"type\":\"ping\"}";
                    var bytes = Encoding.UTF8.GetBytes(line + "\n");
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                    response.OutputStream.Flush();
                }
            }
            catch (Exception) { }
            finally { lock (gate) streams.RemoveAll(s => s.lines == lines); }
        }

        static List<Dictionary<string, object>> Templates()
        {
            Dictionary<string, object> Words(string fa, string en) => new Dictionary<string, object> { { "fa", fa }, { "en", en } };
            Dictionary<string, object> Field(string to, string fa, string en, bool required) =>
                new Dictionary<string, object> { { "to", to }, { "label", Words(fa, en) }, { "required", required } };
            return new List<Dictionary<string, object>>
            {
                new Dictionary<string, object>
                {
                    { "id", "webhook" }, { "group", "news" }, { "icon", "bell" }, { "kind", "webhook" }, { "name", Words("وب‌هوک", "Webhook") },
                    { "rules", new Dictionary<string, object> { { "style", "call" } } }, { "fields", new object[0] },
                },
                new Dictionary<string, object>
                {
                    { "id", "site" }, { "group", "watch" }, { "icon", "globe" }, { "kind", "monitor" }, { "name", Words("سایت", "Website") },
                    { "rules", new Dictionary<string, object> { { "style", "alarm" } } }, { "target", new Dictionary<string, object> { { "type", "http" } } },
                    { "fields", new[] { Field("target.url", "نشانی", "Address", true), Field("target.keyword", "کلمه", "Keyword", false) } },
                },
                new Dictionary<string, object>
                {
                    { "id", "shop" }, { "group", "news" }, { "icon", "cart" }, { "kind", "api" }, { "name", Words("فروشگاه", "Shop") },
                    { "consent", true }, { "connect", Words("اتصال به فروشگاه", "Connect the shop") },
                    { "rules", new Dictionary<string, object> { { "style", "call" } } },
                    { "fields", new[] { Field("secrets.token", "کلید", "Key", false) } },
                    { "categories", new[]
                    {
                        new Dictionary<string, object> { { "id", "orders" }, { "on", true }, { "name", Words("سفارش‌ها", "Orders") } },
                        new Dictionary<string, object> { { "id", "reviews" }, { "on", false }, { "name", Words("نظرها", "Reviews") } },
                    } },
                },
            };
        }
    }
}
