/*
 * Holds a two-language table of fixed interface text and a few helpers that all read the shared
 * Language field on every call. Assigning that field switches every later lookup, direction check,
 * digit conversion and time format at once, with nothing to rebuild. Fixed text comes from the
 * private Words table through Text, or through Format when values must be filled in. Names that
 * arrive as a language-keyed map go through Pick instead. Clock and Span first build their result
 * with ASCII digits and then pass it to Digits, which swaps in Persian digits only while Language
 * is "fa". Apart from the field initialisers, nothing has to be set up or called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SirenDesktop
{
    /// <summary>
    /// Every string the desktop app shows, in Persian and English, and the clock.
    /// Persian is the default and is written right to left.
    /// </summary>
    public static class Say
    {
        /// <summary>"fa" by default.</summary>
        public static string Language = "fa";

        /// <summary>
        /// Right-to-left only for the exact, case-sensitive value "fa". Any other value, including
        /// "FA", "fa-IR" or "en", reads as left-to-right. This matches Text and Digits, which also
        /// treat every value other than "fa" as English, so the direction and the words chosen
        /// never disagree.
        /// </summary>
        public static bool Rtl => Language == "fa";

        /// <summary>A fixed string, from the table below.</summary>
        public static string Text(string key) =>
            Language == "fa" ? Words[key].fa : Words[key].en;

        /// <summary>Text in whatever language is chosen, with {0} filled in.</summary>
        public static string Format(string key, params object[] args) =>
            string.Format(CultureInfo.InvariantCulture, Text(key), args);

        /// <summary>A settings group, a code label, or any other name the hub sends
        /// in several languages, as a map from "fa"/"en" to the words.</summary>
        public static string Pick(IDictionary<string, object> words)
        {
            // A null map gives an empty string instead of an exception, the same result as a map
            // with no usable entry.
            if (words == null) return "";
            // Lookup order is the entry for the current Language, then "en", then "". The English
            // fallback applies only when the Language key is absent. If the key is present but
            // holds null or a non-string, the as-string cast gives null, which becomes "", and
            // English is never tried. With Language "fa", {"en":"Orders"} gives "Orders" and
            // {"fa":null,"en":"Orders"} gives "". With Language "en" the second test repeats the
            // first and can add nothing. Whether keys match by case depends on the comparer of the
            // dictionary passed in.
            return words.TryGetValue(Language, out var word) ? word as string ?? "" :
                   words.TryGetValue("en", out var english)  ? english as string ?? "" : "";
        }

        /// <summary>Digits only, for a number the person is meant to read rather than
        /// a key or a port. Other characters are left as they are.</summary>
        public static string Digits(string text)
        {
            // Outside Persian the input comes back as the same reference, unchanged. A null input
            // is returned as null here, but it fails in the Persian branch below.
            if (Language != "fa") return text;
            // Each ASCII digit is shifted to the matching character in the Unicode run that starts
            // at U+06F0, the extended Arabic-Indic digit zero. For example '7' becomes 0x06F0 +
            // ('7' - '0') = U+06F7. Only '0' to '9' change, so letters, colons, spaces and digits
            // that are already Persian pass through. "12:05" keeps its colon, and the result
            // always has the same length as the input. A null text makes Enumerable.Select throw
            // ArgumentNullException.
            return new string(System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(text,
                    c => c >= '0' && c <= '9' ? (char)(0x06F0 + (c - '0')) : c)));
        }

        /// <summary>A local wall time from seconds since 1970.</summary>
        public static string Clock(double seconds)
        {
            // Seconds are counted from the Unix epoch in UTC and then moved into this machine's
            // current time zone, so the same value prints differently on machines set to different
            // zones. For example, 3600 is 01:00 UTC and shows as 04:30 in a zone at UTC+03:30.
            // Fractional seconds are accepted. AddSeconds throws ArgumentOutOfRangeException when
            // the sum falls outside the DateTime range, for instance for a very large value.
            var when = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                           .AddSeconds(seconds).ToLocalTime();
            // HH gives a 24-hour clock with two-digit hours, so half past two in the afternoon is
            // "14:30" and minutes are dropped, never rounded. In a custom format the ':' stands
            // for the culture's time separator, and the invariant culture makes it a plain colon
            // and keeps the digits ASCII. Digits can then convert them, giving Persian digits only
            // when Language is "fa".
            return Digits(when.ToString("HH:mm", CultureInfo.InvariantCulture));
        }

        /// <summary>How long something has been down, in minutes and seconds.</summary>
        public static string Span(double seconds)
        {
            // Math.Abs makes a negative difference print the same as the positive one, so 90 and
            // -90 both give "1:30". Any sign or sense of lateness must come from the surrounding
            // text. The cast to long drops the fraction instead of rounding, so 125.9 becomes 125.
            var whole = (long)Math.Abs(seconds);
            // Minutes are not wrapped into hours: 125 seconds gives "2:05" and 3725 gives "62:05".
            // The 00 format pads the seconds to two digits, while the minutes get no padding, so
            // 59 seconds prints "0:59" and 0 prints "0:00". The text then goes through Digits, so
            // under Persian every digit is replaced and the colon stays.
            return Digits($"{whole / 60}:{whole % 60:00}");
        }

        /// <summary>
        /// The table behind Text, keyed by case-sensitive ordinal string keys, each holding a
        /// Persian form and an English form. A key missing here makes Text, and Format through it,
        /// throw KeyNotFoundException in either language, so a typo in a key shows up only when
        /// that text is first requested. The index-initializer syntax assigns through the indexer,
        /// so a repeated key would quietly replace the earlier entry instead of failing. The table
        /// is built once, by the type initializer, and is only read afterwards.
        /// </summary>
        private static readonly Dictionary<string, (string fa, string en)> Words = new Dictionary<string, (string fa, string en)>
        {
            // Format hands both forms of an entry the same argument list, so neither form may use
            // a placeholder index beyond the arguments given, or string.Format throws
            // FormatException. "line", "plan_free" and "plan_beta" take {0} and {1}, and the rest
            // use at most {0}. Format inserts arguments exactly as given, so a number stays in
            // ASCII digits unless the caller first passes it through Digits. Persian forms use
            // U+200C, the zero-width non-joiner, to keep parts of a word apart without a space.
            // The "optional" entry begins with a space in both languages.
            ["app"]            = ("سایرن", "Siren"),
            ["updated"]        = ("سایرن به نسخهٔ {0} به\u200Cروز شد.", "Siren was updated to {0}."),
            ["line"]           = ("{0}، {1}", "{0}, {1}"),
            ["done"]           = ("متوجه شدم", "Got it"),
            ["deliver"]        = ("تحویل و تشکر", "Deliver & thank"),
            ["deliver_title"]  = ("از خریدار تشکر و سفارش را تحویل کنم؟", "Deliver and thank the buyer?"),
            ["deliver_has_id"] = ("خریدار Embark ID داده است: {0}", "The buyer gave their Embark ID: {0}"),
            ["deliver_no_id"]  = ("خریدار Embark ID نداده است، پس پیام آن را می\u200Cخواهد.", "The buyer gave no Embark ID, so the message asks for it."),
            ["deliver_retry"]  = ("دوباره امتحان کن", "Try again"),
            ["deliver_note"]   = ("این پیام\u200Cها همین حالا در چت سفارش برای خریدار می\u200Cرود و یک دقیقه بعد سفارش تحویل\u200Cشده علامت می\u200Cخورد.",
                                  "These go to the buyer in the order chat now, and the order is marked delivered a minute later."),
            ["deliver_cannot"] = ("ارسال نمی\u200Cشود: {0}", "Cannot send: {0}"),
            ["deliver_go"]       = ("بفرست و تحویل بده", "Send and deliver"),
            ["deliver_sending"]  = ("در حال ارسال…", "Sending…"),
            ["deliver_loading"]  = ("در حال خواندن سفارش…", "Reading the order…"),
            ["deliver_failed"]   = ("انجام نشد. دوباره امتحان کنید.", "It did not go through. Try again."),
            ["cancel_deliver"]   = ("انصراف", "Cancel"),
            ["later_minutes"]  = ("{0} دقیقهٔ دیگر", "In {0} minutes"),
            ["open_site"]      = ("باز کردن سایت", "Open site"),
            ["open_order"]     = ("باز کردن سفارش", "Open order"),
            ["tab_connection"] = ("اتصال", "Connection"),
            ["alert_look"]     = ("شکل هشدار", "How alerts show"),
            ["look_corner"]    = ("کارت کنار صفحه", "Corner card"),
            ["look_top"]       = ("نوار بالای صفحه", "Top banner"),
            ["look_mini"]      = ("کوچک و بی\u200Cمزاحمت", "Small and out of the way"),
            ["licences"]       = ("مجوزها", "Licences"),
            ["widget"]         = ("ویجت", "Widget"),
            ["widget_name"]    = ("سایرن روی صفحه", "Siren on your screen"),
            ["widget_note"]    = ("کاراکتر کوچک روی صفحه می\u200Cخوابد و با هر هشدار بیدار می\u200Cشود. برای منو رویش کلیک کنید و برای جابه\u200Cجایی بکشیدش.",
                                  "The little one sleeps on your screen and wakes for each alert. Click it for the menu, drag it to move."),
            ["widget_on"]      = ("روشن", "Turn on"),
            ["widget_off"]     = ("خاموش", "Turn off"),
            ["widget_hide"]         = ("پنهان کردن ویجت", "Hide the widget"),
            ["widget_dashboard"]    = ("داشبورد", "Dashboard"),
            ["widget_settings"]     = ("تنظیمات", "Settings"),
            ["look_with_widget"] = ("ویجت روشن است، پس هشدارها از کنار خود ویجت بیرون می\u200Cآیند. این شکل\u200Cها وقتی به کار می\u200Cروند که ویجت خاموش باشد.",
                                    "The widget is on, so alerts open beside it. These shapes are used when the widget is off."),
            ["look_island"]      = ("جزیره", "Island"),
            ["look_island_note"] = ("از بالای صفحه بیرون می\u200Cآید و بعد کوچک می\u200Cشود و فقط زمان را نشان می\u200Cدهد.",
                                    "Grows from the top edge, then shrinks to just the time left."),
            ["look_preview"]     = ("پیش\u200Cنمایش", "Preview"),
            ["keys_call"]        = ("Ctrl+Shift+Space: متوجه شدم", "Ctrl+Shift+Space: got it"),
            ["keys_alarm"]       = ("Ctrl+Shift+Space: انجام شد  ·  Ctrl+Shift+Z: بعداً",
                                    "Ctrl+Shift+Space: done  ·  Ctrl+Shift+Z: later"),
            ["look_corner_note"] = ("کارت کامل با کاراکتر، گوشهٔ پایین صفحه.", "The full card with the character, bottom corner."),
            ["look_top_note"]    = ("نوار پهن بالای صفحه، مثل نوتیف گوشی.", "A wide strip at the top, like a phone banner."),
            ["look_mini_note"]   = ("یک خط کوچک گوشهٔ بالا که روی کار یا بازی\u200Cتان نمی\u200Cافتد.",
                                    "One small line in the top corner that stays out of your work or game."),
            ["hotkeys_note"]   = ("وسط بازی: Ctrl+Shift+Space یعنی «متوجه شدم» و Ctrl+Shift+Z آلارم را به تعویق می\u200Cاندازد. کارت هیچ\u200Cوقت فوکوس بازی را نمی\u200Cگیرد؛ بازی باید Borderless یا Windowed باشد تا کارت رویش دیده شود.",
                                  "In a game: Ctrl+Shift+Space means got it, Ctrl+Shift+Z snoozes an alarm. The card never takes the game's focus; run the game borderless or windowed to see it on top."),
            ["tab_ring"]       = ("زنگ", "Ring"),
            ["tab_more"]       = ("بیشتر", "More"),
            ["second_action"]  = ("دکمهٔ دوم", "Second button"),
            ["test_alert"]     = ("هشدار آزمایشی", "Test alert"),
            ["test_alert_note"] = ("فقط روی همین کامپیوتر زنگ می\u200Cزند.", "Rings on this computer only."),
            ["test_title"]     = ("این یک هشدار آزمایشی است", "This is a test alert"),
            ["try_mode"]       = ("امتحان این حالت", "Try this mode"),
            ["calling"]        = ("{0} تماس می\u200Cگیرد", "{0} is calling"),
            ["alarm_from"]     = ("آلارم {0}", "Alarm from {0}"),
            ["left"]           = ("{0} مانده", "{0} left"),
            ["late"]           = ("{0} دیر شده", "{0} late"),
            ["missed"]         = ("جواب داده نشد", "Not answered"),
            ["down_title"]     = ("{0} از کار افتاد", "{0} is down"),
            ["home_calm"]      = ("خوابم، خبری نیست", "All quiet, I'm napping"),
            ["home_calm_count"] = ("{0} سرویس را می\u200Cپایم. کاری پیش بیاید بیدارت می\u200Cکنم.",
                                   "Watching {0} services. I'll wake you if anything comes up."),
            ["your_services"]  = ("زیر نظر", "Watching"),
            ["about_default"]  = ("در انتظار خبر تازه", "Waiting for news"),
            ["about_label"]    = ("منتظر چه چیزی است؟", "What it waits for"),
            ["about_note"]     = ("زیر نام سرویس نشان داده می\u200Cشود، مثلاً «در انتظار سفارش جدید».",
                                  "Shown under the name, for example “Waiting for a new order”."),
            ["checks_site"]    = ("بررسی بالا بودن سایت", "Checking the site is up"),
            ["checks_port"]    = ("بررسی پورت {0}", "Checking port {0}"),
            ["checks_game"]    = ("بررسی سرور بازی", "Checking the game server"),
            ["health_players"] = ("{0} بازیکن", "{0} players"),
            ["back"]           = ("بازگشت", "Back"),
            ["name"]           = ("نام", "Name"),
            ["how_to_reach"]   = ("چطور خبرتان کنم؟", "How should I reach you?"),
            ["mode_call_note"] = ("یک بار مثل تماس تلفنی زنگ می\u200Cخورد و با «متوجه شدم» تمام می\u200Cشود. اگر جواب ندهید، تماس ازدست\u200Cرفته می\u200Cماند.",
                                  "Rings once like a phone call and ends with Got it. If you don't answer, it stays as a missed call."),
            ["mode_alarm_note"] = ("مثل ساعت گوشی زنگ می\u200Cزند. ضربدر را بالا بکشید یعنی انجام شد؛ پایین کشیدن یا جواب ندادن آن را به تعویق می\u200Cاندازد.",
                                   "Rings like your alarm clock. Drag the X up when it's done; down, or no answer, snoozes it."),
            ["mode_notify_note"] = ("یک نوتیف ساده، بدون زنگ.", "A plain notification. No ringing."),
            ["site_address"]   = ("نشانی سایت", "Site address"),
            ["server_address"] = ("نشانی سرور", "Server address"),
            ["port"]           = ("پورت", "Port"),
            ["link_label"]     = ("لینکی که باز می\u200Cشود", "Link it opens"),
            ["auto_link_note"] = ("دکمهٔ دوم صفحهٔ همان سفارش را باز می\u200Cکند و لازم نیست چیزی اینجا بنویسید.",
                                  "The open button takes you to that order's own page; nothing to set here."),
            ["done_label"]     = ("متن تأیید", "Confirm button"),
            ["snooze_label"]   = ("متن بعداً", "Later button"),
            ["snooze_minutes"] = ("چند دقیقه بعد برگردد", "Comes back after (minutes)"),
            ["save"]           = ("ذخیره", "Save"),
            ["saved"]          = ("ذخیره شد", "Saved"),
            ["sending"]        = ("نحوهٔ فرستادن هشدار", "How to send alerts"),
            ["send_address"]   = ("نشانی", "Address"),
            ["send_key"]       = ("کلید", "Key"),
            ["copy"]           = ("کپی", "Copy"),
            ["copied"]         = ("کپی شد", "Copied"),
            ["delete_service"] = ("حذف سرویس", "Delete service"),
            ["delete_sure"]    = ("دوباره بزنید تا حذف شود", "Click again to delete"),
            ["add_service"]    = ("افزودن سرویس", "Add service"),
            ["new_service"]    = ("سرویس تازه", "New service"),
            ["status_players"] = ("بالاست، {0} بازیکن", "Up, {0} players"),
            ["status_up"]      = ("بالاست", "Up"),
            ["status_down"]    = ("از کار افتاده", "Down"),
            ["status_new"]     = ("هنوز چک نشده", "Not checked yet"),
            ["status_quiet"]   = ("هنوز خبری نفرستاده", "Nothing yet"),
            ["mode_call"]        = ("تماس", "Call"),
            ["mode_alarm"]       = ("آلارم", "Alarm"),
            ["mode_notify"]      = ("نوتیف", "Notification"),
            ["home_calm_sub"]    = ("کاری پیش بیاید بیدارت می\u200Cکنم.", "I'll wake you if anything comes up."),
            ["home_one"]         = ("یک مورد منتظر شماست", "One thing needs you"),
            ["home_many"]        = ("{0} مورد منتظر شماست", "{0} things need you"),
            ["home_lost"]        = ("به سرور وصل نیستم", "Can't reach the server"),
            ["home_lost_sub"]    = ("تا اتصال برنگردد زنگی نمی\u200Cخورد.", "Alerts won't ring until the connection is back."),
            ["back_at"]          = ("ساعت {0} برمی\u200Cگردد", "Back at {0}"),
            ["waiting"]          = ("منتظر پاسخ شماست", "Waiting for you"),
            ["server_url"]       = ("نشانی سرور", "Server address"),
            ["server_key"]       = ("کلید سرور", "Server key"),
            ["connect"]          = ("ذخیره و اتصال", "Save and connect"),
            ["language"]         = ("زبان", "Language"),
            ["volume"]           = ("صدای زنگ", "Ring volume"),
            ["open"]             = ("باز کردن سایرن", "Open Siren"),
            ["quit"]             = ("خروج", "Quit"),
            ["welcome"]          = ("کد اتصال را از دستگاه دیگرتان وارد کنید تا هشدارها اینجا هم زنگ بزنند.",
                                    "Enter the pairing code from your other device so alerts ring here too."),
            ["pair_code"]        = ("کد اتصال", "Pairing code"),
            ["tab_home"]         = ("خانه", "Home"),
            ["tab_settings"]     = ("تنظیمات", "Settings"),
            ["earlier"]          = ("قبلی\u200Cها", "Earlier"),
            ["pair_hint"]        = ("در دستگاهی که از قبل وصل است، تنظیمات را باز کنید و «اتصال دستگاه دیگر» را بزنید.",
                                    "On a device that is already connected, open Settings and choose “Connect another device”."),
            ["pair_wrong"]       = ("این کد اشتباه است یا وقتش تمام شده. یک کد تازه بگیرید.", "That code is wrong or has expired. Make a new one."),
            ["pair_offline"]     = ("به سرور نمی\u200Cرسم. اینترنت را چک کنید و دوباره امتحان کنید.", "Can’t reach the server. Check the internet and try again."),
            ["join"]             = ("اتصال", "Connect"),
            ["server_settings"]  = ("تنظیمات سرور", "Server settings"),
            ["add_device"]       = ("اتصال دستگاه دیگر", "Connect another device"),
            ["add_device_note"]  = ("این کد را در دستگاه دیگر وارد کنید. فقط یک بار و تا ۱۰ دقیقهٔ دیگر کار می\u200Cکند.",
                                    "Enter this code on the other device. It works once, for the next 10 minutes."),
            ["code_left"]        = ("{0} مانده", "{0} left"),
            ["add_title"]        = ("چه چیزی را زیر نظر بگیرم؟", "What should I keep an eye on?"),
            ["group_news"]       = ("خبری که یک سرویس می\u200Cفرستد", "News a service sends"),
            ["group_watch"]      = ("سایت یا سروری که خودم چک می\u200Cکنم", "A site or server I check"),
            ["templates_offline"] = ("به هاب وصل نشدم. اینترنت را چک کنید و دوباره امتحان کنید.",
                                    "Couldn't reach the hub. Check the internet and try again."),
            ["loading"]          = ("یک لحظه…", "One moment…"),
            ["connect_steps"]    = ("روش وصل کردن", "How to connect it"),
            ["saved_connect"]    = ("ذخیره شد. حالا با این مراحل وصلش کنید.", "Saved. Now connect it with these steps."),
            ["checks_gateway"]   = ("بررسی درگاه پرداخت", "Checking the payment gateway"),
            ["details"]          = ("جزئیات", "Details"),
            ["optional"]         = (" (اختیاری)", " (optional)"),
            ["snooze_short"]     = ("تعویق", "Snooze"),
            ["sound"]            = ("صدا", "Sound"),
            ["sound_play"]       = ("پخش", "Play"),
            ["sound_own"]        = ("صدای خودم", "My own sound"),
            ["sign_in_title"]    = ("ورود به Siren", "Sign in to Siren"),
            ["sign_in_note"]     = ("با شمارهٔ موبایل وارد شوید تا سرویس\u200Cها و هشدارهایتان اینجا هم باشند.",
                                    "Sign in with your mobile number to see your services and alerts here too."),
            ["phone"]            = ("شمارهٔ موبایل", "Mobile number"),
            ["get_code"]         = ("دریافت کد", "Get the code"),
            ["code_sent_to"]     = ("کد به {0} پیامک شد.", "The code was texted to {0}."),
            ["sms_code"]         = ("کد پیامک\u200Cشده", "Code from the text"),
            ["sign_in"]          = ("ورود", "Sign in"),
            ["resend_in"]        = ("ارسال دوباره تا {0} ثانیهٔ دیگر", "Send again in {0} s"),
            ["resend"]           = ("ارسال دوباره", "Send again"),
            ["change_phone"]     = ("تغییر شماره", "Change number"),
            ["have_pair_code"]   = ("کد اتصال از دستگاه دیگر دارید؟", "Have a code from another device?"),
            ["or"]               = ("یا", "or"),
            ["beta_full"]        = ("ظرفیت نسخهٔ بتای سایرن فعلاً پر است. بعداً دوباره امتحان کنید.",
                                    "Siren's beta is full for now. Try again later."),
            ["beta_notice"]      = ("سایرن فعلاً بتای رایگان است. شاید بعداً پلن پولی هم بیاید و پیش از هر تغییری به شما خبر می\u200Cدهیم.",
                                    "Siren is a free beta. A paid plan may come later, and you will be told before anything changes."),
            ["test_ring"]        = ("فرستادن زنگ آزمایشی", "Send a test ring"),
            ["test_ring_note"]   = ("از طریق سرور، روی همهٔ دستگاه\u200Cهای واردشده با حالت همین سرویس زنگ می\u200Cزند.",
                                    "Goes through the server and rings every signed-in device, in this service's own style."),
            ["test_ring_sending"] = ("در حال فرستادن…", "Sending…"),
            ["test_ring_sent"]   = ("فرستاده شد. چند لحظهٔ دیگر زنگ می\u200Cزند.", "Sent. It should ring in a moment."),
            ["test_ring_missing"] = ("سرور این سرویس را پیدا نکرد، یا هنوز زنگ آزمایشی را نمی\u200Cشناسد.",
                                     "The server could not find this service, or does not know test rings yet."),
            ["sms_off"]          = ("ورود با شماره روی این سرور فعال نیست.", "Sign-in by number is not set up on this server."),
            ["code_wrong"]       = ("کد درست نیست یا تمام شده.", "The code is wrong or has run out."),
            ["sms_failed"]       = ("پیامک فرستاده نشد. دوباره امتحان کنید.", "The text could not be sent. Try again."),
            ["account"]          = ("حساب", "Account"),
            ["hub_owner"]        = ("مالک سرور", "Server owner"),
            ["plan_free"]        = ("رایگان: {0} از {1} سرویس", "Free: {0} of {1} services"),
            ["plan_beta"]        = ("نسخهٔ بتا: {0} از {1} سرویس", "Beta: {0} of {1} services"),
            ["limit_beta"]       = ("فعلاً در نسخهٔ بتا هستیم و به دلیل محدودیت زیرساخت نمی\u200Cتوانیم برای هر حساب بیشتر از {0} سرویس ارائه کنیم.",
                                    "Siren is in beta, and with the servers we have now each account can have up to {0} services."),
            ["plan_premium"]     = ("ویژه تا {0}", "Premium until {0}"),
            ["plan_unlimited"]   = ("بدون محدودیت", "No limit"),
            ["buy_year"]         = ("خرید اشتراک سالانه — {0} تومان", "Buy a year — {0} tomans"),
            ["renew_year"]       = ("تمدید یک سال", "Add a year"),
            ["pay_note"]         = ("پرداخت در مرورگر با زرین\u200Cپال انجام می\u200Cشود. بعد به همین پنجره برگردید.",
                                    "You pay in the browser with ZarinPal, then come back to this window."),
            ["pay_off"]          = ("پرداخت روی این سرور فعال نیست.", "Payments are not set up on this server."),
            ["sign_out"]         = ("خروج از حساب", "Sign out"),
            ["sign_out_sure"]    = ("خروج؟ این کامپیوتر دیگر زنگ نمی\u200Cخورد", "Sign out? This computer stops ringing"),
            ["limit_reached"]    = ("پلن رایگان سقف تعداد سرویس دارد. برای سرویس\u200Cهای بیشتر اشتراک سالانه بگیرید.",
                                    "The free plan has a service limit. Buy a year for more."),
            ["paused_line"]      = ("متوقف: بیشتر از سقف رایگان", "Paused: over the free limit"),
            ["switch_on"]        = ("روشن", "On"),
            ["switch_off"]       = ("خاموش", "Off"),
            ["service_on"]       = ("سایرن برای این سرویس", "Siren for this service"),
            ["service_on_note"]  = ("روشن: اعلان\u200Cهایش طبق تنظیمات پایین به شما می\u200Cرسد.",
                                    "On: its alerts reach you as set below."),
            ["service_off_note"] = ("خاموش: هیچ اعلانی از این سرویس نمی\u200Cرسد و آنچه در این مدت بفرستد دور ریخته می\u200Cشود.",
                                    "Off: nothing from this service reaches you. What it sends meanwhile is dropped."),
            ["service_off_line"] = ("خاموش", "Off"),
            ["which_alerts"]     = ("کدام اعلان\u200Cها برسند", "Which alerts come through"),
            ["which_alerts_note"] = ("هر نوعی را که نمی\u200Cخواهید خاموش کنید. خاموش\u200Cها دور ریخته می\u200Cشوند، نه اینکه بعداً برسند.",
                                     "Switch off the kinds you do not want. They are dropped, not saved for later."),
            ["sounds_more"]      = ("صداهای بیشتر", "More sounds"),
            ["sounds_fewer"]     = ("صداهای کمتر", "Fewer sounds"),
            ["sounds_google"]    = ("صداهای اندروید گوگل", "Google's Android sounds"),
            ["sound_own_note"]   = ("یک فایل صوتی از این کامپیوتر انتخاب کنید",
                                    "Pick a sound file from this computer"),
            ["sound_own_only_here"] = ("فقط روی همین کامپیوتر. دستگاه\u200Cهای دیگر «{0}» را پخش می\u200Cکنند.",
                                       "Only on this computer. Other devices play {0}."),
            ["sound_own_remove"]    = ("حذف صدای خودم", "Remove my sound"),
            ["sound_files"]         = ("فایل صوتی", "Sound files"),
            ["snooze_for_minutes"]  = ("تعویق {0} دقیقه", "Snooze {0} min"),
            ["drag_hint"]        = ("ضربدر را بالا بکشید تا تمام شود، پایین تا به تعویق بیفتد.",
                                    "Drag the X up to finish, down to snooze."),
            ["consent_title"]    = ("پیش از وارد کردن کلیدها", "Before you add your keys"),
            ["consent_1"]        = ("کلیدهای شما رمزنگاری\u200Cشده روی سرور Siren ذخیره می\u200Cشوند و دیگر نشان داده نمی\u200Cشوند. فقط چهار نویسهٔ آخرشان دیده می\u200Cشود.",
                                    "Your keys are stored encrypted on Siren's server and are never shown again. Only their last four characters are visible."),
            ["consent_2"]        = ("Siren با آن\u200Cها فقط سفارش\u200Cهای تازه و وضعیتشان را می\u200Cخواند و هیچ چیزی را در فروشگاه شما تغییر نمی\u200Cدهد.",
                                    "Siren uses them only to read new orders and their status. It never changes anything in your shop."),
            ["consent_3"]        = ("حفظ کلیدها و باطل کردن کلید لورفته با شماست. Siren مسئول افشایی نیست که از سمت شما یا سرویسی که کلید را صادر کرده رخ دهد.",
                                    "Keeping your keys safe and revoking a leaked key is up to you. Siren is not responsible for a leak that starts on your side or at the service that issued the key."),
            ["consent_4"]        = ("Siren آمار کلی و بدون مشخصات مشتری نگه می\u200Cدارد و هر عدد را فقط وقتی منتشر می\u200Cکند که از دست\u200Cکم پنج کسب\u200Cوکار جمع شده باشد.",
                                    "Siren keeps overall figures with no customer details, and publishes a figure only when it comes from at least five businesses."),
            ["consent_read"]     = ("خواندن متن کامل شرایط", "Read the full terms"),
            ["consent_accept"]   = ("شرایط را خواندم و می\u200Cپذیرم", "I have read the terms and accept them"),
            ["consent_go"]       = ("ادامه", "Continue"),
            ["key_saved"]        = ("ذخیره\u200Cشده: {0}. برای نگه داشتن، خالی بگذارید.", "Saved: {0}. Leave empty to keep it."),
            ["pick_one"]         = ("انتخاب کنید", "Choose"),
            ["api_not_connected"] = ("هنوز وصل نشده", "Not connected yet"),
            ["api_unread"]        = ("سفارش\u200Cها خوانده نمی\u200Cشوند", "Can't read the orders"),
            ["connect_wait"]     = ("در مرورگر تأیید کنید و به اینجا برگردید. این صفحه خودش به\u200Cروز می\u200Cشود.",
                                    "Approve it in the browser, then come back. This page updates by itself."),
            ["connect_done"]     = ("وصل شد. از این به بعد Siren سفارش\u200Cها را خودش می\u200Cخواند.",
                                    "Connected. Siren reads the orders itself now."),
            ["connect_intro"]    = ("نشانی فروشگاه را بنویسید و «{0}» را بزنید. در صفحه\u200Cای که باز می\u200Cشود با حساب مدیر وارد شوید و «تأیید» را بزنید.",
                                    "Type the shop's address and tap {0}. On the page that opens, sign in as an admin and tap Approve."),
            ["connect_waiting"]  = ("منتظر تأیید شما در مرورگر…", "Waiting for your approval in the browser…"),
            ["connect_waiting_note"] = ("بعد از «تأیید» به اینجا برگردید. این صفحه خودش به\u200Cروز می\u200Cشود.",
                                        "After approving, come back here. This page updates by itself."),
            ["connect_reopen"]   = ("بازکردن دوبارهٔ صفحه", "Open the page again"),
            ["connect_cancel"]   = ("لغو", "Cancel"),
            ["connect_linked"]   = ("به {0} وصل است", "Connected to {0}"),
            ["connect_linked_note"] = ("سفارش\u200Cهای تازه زنگ می\u200Cزنند.", "New orders will ring."),
            ["connect_again"]    = ("اتصال دوباره", "Connect again"),
            ["connect_no_shop"]  = ("اول نشانی فروشگاه را بنویسید، مثل https://shop.example.com",
                                    "Type the shop's address first, like https://shop.example.com"),
            ["manual_keys"]      = ("واردکردن دستی کلید (پیشرفته)", "Enter keys by hand (advanced)"),
            ["what_to_check"]    = ("چه چیزی را چک کنم؟", "What should I check?"),
        };
    }
}
