/*
 * Holds vector path strings for icons and two lookups that pick one by name. OfTemplate maps a
 * template key to a path and returns null when the key is unknown, while For maps an icon name and
 * never returns null. Matching in both is exact and case-sensitive, so "Card" does not match
 * "card".
 */
namespace SirenDesktop
{
    /// <summary>
    /// Fill paths in a 24px grid.
    /// </summary>
    public static class Icons
    {
        /// <summary>
        /// Each constant is a complete path-markup string in the 24-unit grid, which has to be
        /// parsed into a Geometry, for example by Geometry.Parse, and scaled to the drawn size.
        /// Because they are const strings, their values are copied into any assembly that uses
        /// them.
        /// </summary>
        public const string Call = "M20.01,15.38c-1.23,0-2.42-0.2-3.53-0.56c-0.35-0.12-0.74-0.03-1.01,0.24l-1.57,1.97c-2.83-1.35-5.48-3.9-6.89-6.83l1.95-1.66c0.27-0.28,0.35-0.67,0.24-1.02c-0.37-1.11-0.56-2.3-0.56-3.53c0-0.54-0.45-0.99-0.99-0.99H4.19C3.65,3,3,3.24,3,3.99C3,13.28,10.73,21,20.01,21c0.71,0,0.99-0.63,0.99-1.18v-3.45C21,15.83,20.55,15.38,20.01,15.38z";
        public const string Alarm = "M22,5.72l-4.6-3.86l-1.29,1.53l4.6,3.86L22,5.72z M7.88,3.39L6.6,1.86L2,5.71l1.29,1.53L7.88,3.39z M12.5,8H11v6l4.75,2.85l0.75-1.23l-4-2.37V8z M12,4c-4.97,0-9,4.03-9,9s4.02,9,9,9c4.97,0,9-4.03,9-9S16.97,4,12,4z M12,20c-3.87,0-7-3.13-7-7s3.13-7,7-7s7,3.13,7,7S15.87,20,12,20z";
        public const string Globe = "M11.99,2C6.47,2,2,6.48,2,12s4.47,10,9.99,10C17.52,22,22,17.52,22,12S17.52,2,11.99,2z M18.92,8h-2.95c-0.32-1.25-0.78-2.45-1.38-3.56C16.43,5.07,17.96,6.35,18.92,8z M12,4.04c0.83,1.2,1.48,2.53,1.91,3.96h-3.82C10.52,6.57,11.17,5.24,12,4.04z M4.26,14C4.1,13.36,4,12.69,4,12s0.1-1.36,0.26-2h3.38c-0.08,0.66-0.14,1.32-0.14,2s0.06,1.34,0.14,2H4.26z M5.08,16h2.95c0.32,1.25,0.78,2.45,1.38,3.56C7.57,18.93,6.04,17.66,5.08,16z M8.03,8H5.08c0.96-1.66,2.49-2.93,4.33-3.56C8.81,5.55,8.35,6.75,8.03,8z M12,19.96c-0.83-1.2-1.48-2.53-1.910-3.96h3.82C13.48,17.43,12.83,18.76,12,19.96z M14.34,14H9.66c-0.09-0.66-0.16-1.32-0.16-2s0.07-1.35,0.16-2h4.68c0.09,0.65,0.16,1.32,0.16,2S14.43,13.34,14.34,14z M14.59,19.56c0.6-1.11,1.06-2.31,1.38-3.56h2.95C17.96,17.65,16.43,18.93,14.59,19.56z M16.36,14c0.08-0.66,0.14-1.32,0.14-2s-0.06-1.34-0.14-2h3.38C19.9,10.64,20,11.31,20,12s-0.1,1.36-0.26,2H16.36z";
        public const string Card = "M20,4H4C2.89,4,2.01,4.89,2.01,6L2,18c0,1.11,0.89,2,2,2h16c1.11,0,2-0.89,2-2V6C22,4.89,21.11,4,20,4z M20,18H4v-6h16V18z M20,8H4V6h16V8z";
        public const string Cart = "M15.55,13c0.75,0,1.41-0.41,1.75-1.03l3.58-6.49C21.25,4.82,20.77,4,20.01,4H5.21L4.27,2H1v2h2l3.6,7.59l-1.35,2.44C4.52,15.37,5.48,17,7,17h12v-2H7l1.1-2H15.55z M6.16,6h12.15l-2.76,5H8.53L6.16,6z M7,18c-1.1,0-1.99,0.9-1.99,2S5.9,22,7,22s2-0.9,2-2S8.1,18,7,18z M17,18c-1.1,0-1.99,0.9-1.99,2s0.89,2,1.99,2s2-0.9,2-2S18.1,18,17,18z";
        public const string Bolt = "M11,21h-1l1-7H7.5c-0.58,0-0.57-0.32-0.38-0.66C7.31,13,7.17,13.26,7.19,13.22C8.48,10.94,10.42,7.54,13,3h1l-1,7h3.5c0.49,0,0.56,0.33,0.47,0.51l-0.07,0.15C12.96,17.55,11,21,11,21z";
        public const string Code = "M9.4,16.6L4.8,12l4.6-4.6L8,6l-6,6l6,6L9.4,16.6z M14.6,16.6l4.6-4.6l-4.6-4.6L16,6l6,6l-6,6L14.6,16.6z";
        public const string Game = "M21,6H3C1.9,6,1,6.9,1,8v8c0,1.1,0.9,2,2,2h18c1.1,0,2-0.9,2-2V8C23,6.9,22.1,6,21,6z M21,16H3V8h18V16z M6,15h2v-2h2v-2H8V9H6v2H4v2h2V15z M14.5,12A1.5,1.5,0,1,0,14.5,15A1.5,1.5,0,1,0,14.5,12z M18.5,9A1.5,1.5,0,1,0,18.5,12A1.5,1.5,0,1,0,18.5,9z";
        public const string Plug = "M13,22h8v-7h-3v-4h-5V9h3V2H8v7h3v2H6v4H3v7h8v-7H8v-2h8v2h-3V22z";
        public const string Chat = "M20,2H4C2.9,2,2,2.9,2,4v18l4-4h14c1.1,0,2-0.9,2-2V4C22,2.9,21.1,2,20,2z M20,16H5.17L4,17.17V4h16V16z";

        /// <summary>
        /// Template keys differ from icon names: "gateway" gives Card, "woocommerce" gives Cart,
        /// "eldorado" gives Bolt, "webhook" gives Code and "port" gives Plug. A null or unknown
        /// template, even "card", falls through to null, which lets a caller tell an unmapped
        /// template apart from the globe that "site" yields.
        /// </summary>
        public static string OfTemplate(string template)
        {
            switch (template)
            {
                case "site": return Globe;
                case "gateway": return Card;
                case "woocommerce": return Cart;
                case "eldorado": return Bolt;
                case "webhook": return Code;
                case "game": return Game;
                case "port": return Plug;
            }
            return null;
        }

        // Maps an icon name to its path; unknown names fall back to the globe.
        public static string For(string icon)
        {
            // There is no case for "globe", so it and null reach Globe through the default. Only
            // the lowercase icon names match here, not template keys such as "port" or "gateway".
            switch (icon)
            {
                case "card": return Card;
                case "cart": return Cart;
                case "bolt": return Bolt;
                case "code": return Code;
                case "game": return Game;
                case "plug": return Plug;
                default: return Globe;
            }
        }
    }
}
