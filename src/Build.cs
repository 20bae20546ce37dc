/*
 * Exposes one read-only flag that stays false, since it has no initializer.
 */
namespace SirenDesktop
{
    /// <summary>
    /// Build-wide switch for whether paying through the web is offered.
    /// </summary>
    public static class Build
    {
        public static readonly bool AllowWebPay;
    }
}
