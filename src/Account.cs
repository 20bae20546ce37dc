/*
 * Turns the server's account reply into typed fields and formats the plan's end date for display.
 * From tolerates missing or null keys: flags become false, counts become 0, and the optional end
 * date and cap become null. ShowPay combines the server's CanPay with a build switch, and
 * UntilText picks Gregorian or Persian output from the current language direction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SirenDesktop
{
    /// <summary>
    /// What the signed in user is on and what it allows, as the server
    /// says. A link to pay elsewhere shows only on a build that allows it.
    /// </summary>
    public sealed class Account
    {
        public string Phone;
        public bool Owner;
        public bool Premium;
        public bool CanPay;
        public bool Beta;

        /// <summary>When the paid plan ends, in seconds since the epoch.</summary>
        public double? PlanUntil;

        /// <summary>The cap this account has; null when there is none.</summary>
        public int? Limit;
        public int Used;
        public int Price;
        public int Days;

        /// <summary>Somewhere else to buy, and only ever on the build allowed to show it.</summary>
        public bool ShowPay { get { return CanPay && Build.AllowWebPay; } }

        public static Account From(IDictionary<string, object> raw)
        {
            // Missing or null counts become 0; a value that cannot convert, such as a non-numeric
            // string, makes Convert throw out of From.
            Func<string, int> number = (name) =>
            {
                object value;
                if (!raw.TryGetValue(name, out value) || value == null) return 0;
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            };

            // One scratch variable serves every TryGetValue below; each flag is true only when its
            // key holds a real bool true, so a string "true" still gives false.
            object field;
            return new Account
            {
                Phone = raw.TryGetValue("phone", out field) ? field as string : null,
                Owner = raw.TryGetValue("owner", out field) && field is bool && (bool)field,
                Premium = raw.TryGetValue("premium", out field) && field is bool && (bool)field,
                CanPay = raw.TryGetValue("can_pay", out field) && field is bool && (bool)field,
                Beta = raw.TryGetValue("beta", out field) && field is bool && (bool)field,

                PlanUntil = raw.TryGetValue("plan_until", out field) && field != null
                    ? (double?)Convert.ToDouble(field, CultureInfo.InvariantCulture)
                    : null,
                Limit = raw.TryGetValue("limit", out field) && field != null
                    ? (int?)Convert.ToInt32(field, CultureInfo.InvariantCulture)
                    : null,

                Used = number("used"),
                Price = number("price"),
                Days = number("days"),
            };
        }

        /// <summary>
        /// The date the plan ends, in the Persian calendar when the
        /// language reads right to left.
        /// </summary>
        public string UntilText()
        {
            if (!PlanUntil.HasValue) return "";

            // The seconds are added to the Unix epoch in UTC and only then shifted to local time,
            // so the shown day can differ from the UTC day.
            var local = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                .AddSeconds(PlanUntil.Value).ToLocalTime();

            // Left-to-right languages get day, short month name and four-digit year in invariant
            // culture.
            if (!Say.Rtl) return local.ToString("d MMM yyyy", CultureInfo.InvariantCulture);

            var calendar = new PersianCalendar();
            // Year, then month and day padded to two digits, joined by slashes and passed through
            // Say.Digits.
            return Say.Digits(String.Format("{0}/{1:00}/{2:00}",
                calendar.GetYear(local), calendar.GetMonth(local), calendar.GetDayOfMonth(local)));
        }
    }
}
