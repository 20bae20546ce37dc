/*
 * Turns the loosely typed dictionaries a local service sends into three kinds of record: alerts,
 * watched services and the templates used to add a watch. Each From method reads one dictionary,
 * fills absent keys with defaults and fails on a few required keys. Template.Start builds a blank
 * Service from a template, and the template's FormField.To paths are then read and written on that
 * service through Get and Set. Secret fields write into NewSecrets, while Has also accepts keys
 * already present in Secrets. Template.OffFor uses a service's own Off list, or the template's
 * category defaults when the service has none.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SirenDesktop
{
    // --- Data --------------------------------------------------------------

    public sealed class Alert
    {
        public long Id; public string Source, Title, Body, Link, State, Style, Key;
        public string DoneLabel, SnoozeLabel, OpenLabel;
        public string Sound; public string LinkKind; public long SourceId;
        /// <summary>
        /// These stay null when the key is absent or its value is null.
        /// </summary>
        public double? Deadline, NextRing, Created;
        /// <summary>
        /// Alert.From gives these 1, 45 and 5 when absent; its int casts truncate, so a
        /// ring_seconds of 45.9 becomes 45.
        /// </summary>
        public int RingSeq, RingSeconds, SnoozeMinutes;
        public string Shape; public bool Silent;
        /// <summary>
        /// Alert.From replaces this list, keeping only string entries.
        /// </summary>
        public List<string> Actions = new List<string>();

        /// <summary>
        /// Fractional seconds since the Unix epoch in UTC, e.g. 1.5 seconds after midnight on 1
        /// January 1970 gives 1.5.
        /// </summary>
        public static double Now { get { return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; } }

        // The line at the top of the alert: a down alert is headed by the
        // name of its source.
        public string Heading { get { return Key == "down" ? Say.Format("down_title", Source) : Title; } }
        // The two buttons say what the source means, or fall back to the
        // shared names below.
        public string Done { get { return string.IsNullOrEmpty(DoneLabel) ? Say.Text("done") : DoneLabel; } }
        /// <summary>
        /// With no open label, a LinkKind of exactly "order" picks the "open_order" text; any other
        /// kind, including "", picks "open_site".
        /// </summary>
        public string Opens { get { return string.IsNullOrEmpty(OpenLabel) ? Say.Text(LinkKind == "order" ? "open_order" : "open_site") : OpenLabel; } }
        // A negative id is a source's own test alert.
        public bool IsTest { get { return Id < 0; } }
        /// <summary>
        /// With no snooze label, SnoozeMinutes is turned to digits (5 becomes "5"), passed through
        /// Say.Digits and then formatted into the "later_minutes" text.
        /// </summary>
        public string Later { get { return string.IsNullOrEmpty(SnoozeLabel) ? Say.Format("later_minutes", Say.Digits(SnoozeMinutes.ToString())) : SnoozeLabel; } }
        /// <summary>
        /// A null Link, or one that does not begin with "http", gives null; "https" links pass
        /// because they share the prefix.
        /// </summary>
        public string Site { get { return (Link != null && Link.StartsWith("http")) ? Link : null; } }
        /// <summary>
        /// Only an exact, case-sensitive "deliver" entry counts.
        /// </summary>
        public bool CanDeliver { get { return Actions.Contains("deliver"); } }

        /// <summary>
        /// Null for a missing key and also for a present value that is not a string.
        /// </summary>
        static string Text(IDictionary<string, object> raw, string name) { object v; return raw.TryGetValue(name, out v) ? v as string : null; }
        /// <summary>
        /// Null for a missing or null value; otherwise converted with the invariant culture, so
        /// "2.5" reads as 2.5 under any locale, while a non-numeric string throws.
        /// </summary>
        static double? Number(IDictionary<string, object> raw, string name) { object v; return raw.TryGetValue(name, out v) && v != null ? Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture) : (double?)null; }

        /// <summary>
        /// "id" is read with the indexer, so a record without it fails instead of getting a
        /// default.
        /// </summary>
        public static Alert From(IDictionary<string, object> raw)
        {
            // Source, Title, Body, Sound and LinkKind fall back to "", but the label fields stay
            // null so that Done, Later and Opens can use their shared texts.
            var a = new Alert
            {
                Id = Convert.ToInt64(raw["id"], System.Globalization.CultureInfo.InvariantCulture),
                Source = Text(raw, "source") ?? "", Title = Text(raw, "title") ?? "", Body = Text(raw, "body") ?? "",
                Link = Text(raw, "link"), State = Text(raw, "state"), Style = Text(raw, "style"), Key = Text(raw, "key"),
                DoneLabel = Text(raw, "done_label"), SnoozeLabel = Text(raw, "snooze_label"), OpenLabel = Text(raw, "open_label"),
                Sound = Text(raw, "sound") ?? "", LinkKind = Text(raw, "link_kind") ?? "", SourceId = (long)(Number(raw, "source_id") ?? 0),
                Deadline = Number(raw, "deadline"), NextRing = Number(raw, "next_ring"), Created = Number(raw, "created"),
                RingSeq = (int)(Number(raw, "ring_seq") ?? 1), RingSeconds = (int)(Number(raw, "ring_seconds") ?? 45),
                SnoozeMinutes = (int)(Number(raw, "snooze_minutes") ?? 5),
            };
            object actions;
            // A string is also IEnumerable, so it is excluded explicitly; non-string items are
            // dropped, e.g. ["deliver", 3, null] becomes ["deliver"].
            a.Actions = raw.TryGetValue("actions", out actions) && actions is IEnumerable && !(actions is string)
                ? new List<string>(((IEnumerable)actions).Cast<object>().Select(x => x as string).Where(x => x != null))
                : new List<string>();
            return a;
        }
    }

    /// <summary>
    /// Service.From fills this from a record and Template.Start fills it as a blank; form fields
    /// reach its members through Get and Set.
    /// </summary>
    public sealed class Service
    {
        public long Id; public string Name, Kind, Style, Key;
        public string Keyword = "", Template = "", Gateway = "", Consent = "", Sound = "";
        public bool Paused;
        // paused by the source's own rules
        public bool Stopped;
        // the alert kinds turned off, whatever their categories
        public List<string> Off;
        /// <summary>
        /// Zero means no port; Get shows it as an empty string.
        /// </summary>
        public int Port;
        // about = source owns the alert's wording; link = source owns its button.
        public string About, Link, DoneLabel, SnoozeLabel;
        public int SnoozeMinutes = 5;
        public string Url, Host, Type;
        public bool? Up;
        public string Status;
        public bool Strict;
        /// <summary>
        /// Secrets read from the record; Get never shows them, and Has only checks that their keys
        /// exist.
        /// </summary>
        public Dictionary<string, string> Secrets = new Dictionary<string, string>();
        /// <summary>
        /// Values typed into secret fields, keyed by the part of the path after "secrets.".
        /// </summary>
        public Dictionary<string, string> NewSecrets = new Dictionary<string, string>();
        public IDictionary<string, object> AboutDefault;
        // the setup steps, each with an optional text to copy
        public List<(IDictionary<string, object> text, string copy)> Setup = new List<(IDictionary<string, object>, string)>();
        /// <summary>
        /// False whenever Status is exactly "no keys yet"; otherwise an "api" service needs at
        /// least one stored secret, e.g. Kind "api" with empty Secrets and Status "" gives false.
        /// </summary>
        public bool Connected { get { return Status != "no keys yet" && (Secrets.Count > 0 || Kind != "api"); } }

        /// <summary>
        /// A field counts as filled when its current value is not blank, or when it is a secret
        /// field whose key, e.g. "token" from "secrets.token", is already stored.
        /// </summary>
        public bool Has(FormField field) { return Get(field.To).Trim().Length > 0 || (field.Secret && Secrets.ContainsKey(field.To.Substring(8))); }

        /// <summary>
        /// Unknown paths, and secret keys with nothing typed in yet, give "".
        /// </summary>
        public string Get(string to)
        {
            switch (to)
            {
                case "target.url": return Url ?? "";
                case "target.host": return Host ?? "";
                case "target.port": return Port > 0 ? Port.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
                case "target.keyword": return Keyword ?? "";
                case "rules.link": return Link ?? "";
                case "rules.about": return About ?? "";
                case "target.gateway": return Gateway ?? "";
                default: return to.StartsWith("secrets.", StringComparison.Ordinal) && NewSecrets.TryGetValue(to.Substring(8), out var v) ? v : "";
            }
        }

        /// <summary>
        /// The value must not be null for the trimmed branches; Keyword, About and Gateway are
        /// stored untrimmed.
        /// </summary>
        public void Set(string to, string value)
        {
            switch (to)
            {
                case "target.url": Url = value.Trim(); break;
                case "target.host": Host = value.Trim(); break;
                // Only the first five digits are kept, so "80a80" becomes 8080, "123456" becomes
                // 12345 and "" becomes 0; five digits cannot overflow an int.
                case "target.port": int p; Port = int.TryParse(new string(value.Where(char.IsDigit).Take(5).ToArray()), out p) ? p : 0; break;
                case "target.keyword": Keyword = value; break;
                case "rules.link": Link = value.Trim(); break;
                case "rules.about": About = value; break;
                case "target.gateway": Gateway = value; break;
                // Paths that match no case and lack the "secrets." prefix are ignored.
                default: if (to.StartsWith("secrets.", StringComparison.Ordinal)) NewSecrets[to.Substring(8)] = value.Trim(); break;
            }
        }

        /// <summary>
        /// Unlike Alert's helper, a null dictionary, missing key or non-string value all give ""
        /// here.
        /// </summary>
        static string Text(IDictionary<string, object> raw, string name) { object v; return raw != null && raw.TryGetValue(name, out v) ? v as string ?? "" : ""; }

        /// <summary>
        /// "id" and "name" are required keys; "rules", "target" and "health" are optional
        /// dictionaries whose fields then take their empty or default values.
        /// </summary>
        public static Service From(IDictionary<string, object> raw)
        {
            var rules = raw.TryGetValue("rules", out var r) ? r as IDictionary<string, object> : null;
            var target = raw.TryGetValue("target", out var o) ? o as IDictionary<string, object> : null;
            var health = raw.TryGetValue("health", out var h) ? h as IDictionary<string, object> : null;
            return new Service
            {
                Id = Convert.ToInt64(raw["id"], System.Globalization.CultureInfo.InvariantCulture),
                Key = Text(raw, "key"), About = Text(rules, "about"), Link = Text(rules, "link"),
                DoneLabel = Text(rules, "done_label"), SnoozeLabel = Text(rules, "snooze_label"),
                Sound = Text(rules, "sound") ?? "",
                SnoozeMinutes = rules != null && rules.TryGetValue("snooze_minutes", out var ms) && ms != null ? Convert.ToInt32(ms, System.Globalization.CultureInfo.InvariantCulture) : 5,
                Url = Text(target, "url"), Host = Text(target, "host"),
                Port = target != null && target.TryGetValue("port", out var portVal) && portVal != null ? Convert.ToInt32(portVal, System.Globalization.CultureInfo.InvariantCulture) : 0,
                Name = raw["name"] as string ?? "",
                Kind = raw.TryGetValue("kind", out var k) ? k as string : "webhook",
                Style = rules != null && rules.TryGetValue("style", out var st) ? st as string : "call",
                Type = target != null && target.TryGetValue("type", out var ty) ? ty as string : null,
                Up = health != null && health.TryGetValue("up", out var up) && up is bool ? (bool?)up : null,
                Status = health != null && health.TryGetValue("status", out var sv) ? sv as string ?? "" : "",
                Keyword = Text(target, "keyword"),
                Strict = target != null && target.TryGetValue("strict", out var sr) && sr is bool && (bool)sr,
                Template = Text(raw, "template"),
                Consent = Text(raw, "consent_version"),
                Paused = raw.TryGetValue("paused", out var paRaw) && paRaw is bool && (bool)paRaw,
                Stopped = rules != null && rules.TryGetValue("paused", out var pr) && pr is bool && (bool)pr,
                Off = rules != null && rules.TryGetValue("off", out var of) && of is IEnumerable
                    ? new List<string>(((IEnumerable)of).Cast<object>().Select(n => n as string).Where(n => n != null)) : null,
                Gateway = Text(target, "gateway"),
                Secrets = raw.TryGetValue("secrets", out var secs) && secs is IDictionary<string, object> sec
                    ? sec.ToDictionary(pair => pair.Key, pair => pair.Value as string ?? "")
                    : new Dictionary<string, string>(),
                AboutDefault = raw.TryGetValue("about_default", out var defaults) ? defaults as IDictionary<string, object> : null,
                Setup = raw.TryGetValue("setup", out var steps) && steps is IEnumerable
                    ? ((IEnumerable)steps).Cast<IDictionary<string, object>>().Select(step =>
                        (step["text"] as IDictionary<string, object>,
                         step.TryGetValue("copy", out var c) ? c as string : null)).ToList()
                    : new List<(IDictionary<string, object>, string)>(),
            };
        }
    }

    // --- Sources, presentation --------------------------------------------

    public sealed class FormField
    {
        /// <summary>
        /// To is a dotted path such as "target.port" or "secrets.token" that Service.Get and Set
        /// understand.
        /// </summary>
        public string To, Hint, Type;
        public bool Required;
        public string Default;
        public IDictionary<string, object> Label, Note;
        /// <summary>
        /// Each option pairs its stored value with its label words.
        /// </summary>
        public List<(string value, IDictionary<string, object> label)> Options = new List<(string, IDictionary<string, object>)>();
        public bool Secret { get { return To.StartsWith("secrets.", StringComparison.Ordinal); } }
    }

    // What you pick from when adding a watch.
    public sealed class Template
    {
        /// <summary>
        /// Start copies Id into Service.Template and WatchType into Service.Type.
        /// </summary>
        public string Id, Group, Icon, Kind, WatchType;
        public IDictionary<string, object> Name, Note, About, Notice, Connect;
        public string Style = "call";
        public bool Consent;
        public bool AutoLink;
        public List<FormField> Fields = new List<FormField>();
        // the switches the form can set before the watch exists:
        //   (id, default on, name, note)
        public List<(string id, bool on, IDictionary<string, object> name, IDictionary<string, object> note)> Categories
            = new List<(string, bool, IDictionary<string, object>, IDictionary<string, object>)>();

        /// <summary>
        /// The service's own Off list wins even when empty; only a null list falls back to
        /// categories that are off by default, e.g. categories a (on) and b (off) give {b}, while
        /// Off = [] gives {}.
        /// </summary>
        public HashSet<string> OffFor(Service service)
        {
            return new HashSet<string>(service.Off ?? Categories.Where(c => !c.on).Select(c => c.id));
        }

        /// <summary>
        /// "id", "kind" and "fields" are required, as are "to" and "label" in each field, "value"
        /// and "label" in each option, and "id" and "name" in each category.
        /// </summary>
        public static Template From(IDictionary<string, object> raw)
        {
            // Null when the key is missing or its value is not a dictionary.
            IDictionary<string, object> Words(string name) { object v; return raw.TryGetValue(name, out v) ? v as IDictionary<string, object> : null; }
            var rules = raw.TryGetValue("rules", out var r) ? r as IDictionary<string, object> : null;
            var target = raw.TryGetValue("target", out var o) ? o as IDictionary<string, object> : null;
            return new Template
            {
                Id = raw["id"] as string,
                Group = raw.TryGetValue("group", out var gr) ? gr as string : "",
                Icon = raw.TryGetValue("icon", out var ic) ? ic as string : "",
                Kind = raw["kind"] as string,
                Name = Words("name"), Note = Words("note"), About = Words("about"), Notice = Words("notice"), Connect = Words("connect"),
                Consent = raw.TryGetValue("consent", out var cs) && cs is bool && (bool)cs,
                AutoLink = raw.TryGetValue("auto_link", out var al) && al is bool && (bool)al,
                Style = rules != null && rules.TryGetValue("style", out var st) ? st as string : "call",
                WatchType = target != null && target.TryGetValue("type", out var ty) ? ty as string : null,
                Fields = ((IEnumerable)raw["fields"]).Cast<IDictionary<string, object>>().Select(f =>
                {
                    return new FormField
                    {
                        To = f["to"] as string, Hint = f.TryGetValue("hint", out var h) ? h as string ?? "" : "",
                        Type = f.TryGetValue("type", out var tv) ? tv as string : "text",
                        Required = f.TryGetValue("required", out var rq) && rq is bool && (bool)rq,
                        Default = f.TryGetValue("default", out var d) && d != null ? Convert.ToString(d, System.Globalization.CultureInfo.InvariantCulture) : "",
                        Label = f["label"] as IDictionary<string, object>,
                        Note = f.TryGetValue("note", out var n) ? n as IDictionary<string, object> : null,
                        Options = f.TryGetValue("options", out var op) && op is IEnumerable
                            ? ((IEnumerable)op).Cast<IDictionary<string, object>>().Select(option => (option["value"] as string, option["label"] as IDictionary<string, object>)).ToList()
                            : new List<(string, IDictionary<string, object>)>(),
                    };
                }).ToList(),
                Categories = raw.TryGetValue("categories", out var co) && co is IEnumerable
                    ? ((IEnumerable)co).Cast<IDictionary<string, object>>().Select(c =>
                        (c["id"] as string, c.TryGetValue("on", out var on) && on is bool ? (bool)on : true,
                         c["name"] as IDictionary<string, object>,
                         c.TryGetValue("note", out var n) ? n as IDictionary<string, object> : null)).ToList()
                    : new List<(string, bool, IDictionary<string, object>, IDictionary<string, object>)>(),
            };
        }

        // A blank service of this kind — what the form fills in.
        public Service Start()
        {
            // About starts empty while AboutDefault keeps the template's wording; Port comes from
            // the "target.port" field's Default when it parses, e.g. "443" gives 443 and "" gives
            // 0; Off stays null, so OffFor uses the category defaults.
            return new Service
            {
                Name = Say.Pick(Name), Kind = Kind, Style = Style, Template = Id, Type = WatchType, AboutDefault = About,
                Port = Fields.FirstOrDefault(f => f.To == "target.port") is FormField pf && int.TryParse(pf.Default, out var pn) ? pn : 0,
                About = "", Link = "", DoneLabel = "", SnoozeLabel = "", Url = "", Host = "",
            };
        }
    }
}
