/*
 * Builds the panel outline as one frozen StreamGeometry in local coordinates, with y running from
 * 0 at the top to height at the bottom. Inputs are clamped first. The path then runs from the left
 * shoulder tip down the left side, across the bottom and up to the right shoulder tip, so the
 * shape spans the width plus one notch on each side.
 */
using System.Windows;
using System.Windows.Media;

namespace SirenDesktop
{
    /// <summary>
    /// The capsule with shoulders — a U capped by a rounded rectangle. The top corners
    /// flare outward into the shoulders; the bottom corners are rounded.
    /// </summary>
    public static class IslandShape
    {
        /// <summary>
        /// CircleKappa is the standard Bézier factor for approximating a quarter circle, and it is
        /// used for the shoulder curves.
        /// </summary>
        private const double CornerExtent = 1.528, CornerControl = 0.822, CircleKappa = 0.5523;

        /// <summary>
        /// Outlined downward from the top-left: a closed silhouette for drawing, or an open
        /// outline when <paramref name="closed"/> is false.
        /// </summary>
        public static Geometry Build(double centerX, double width, double height, double radius, double shoulder, bool closed = true)
        {
            width = System.Math.Max(width, 0);
            height = System.Math.Max(height, 0);
            double notch = System.Math.Max(0, System.Math.Min(shoulder, height * 0.45));
            // Example: height 40 and shoulder 30 give notch 18; then width 100 and radius 20 give
            // clampR ≈ 14.4, so r ≈ 14.4.
            double clampR = System.Math.Min((height - notch) / CornerExtent, width / (2 * CornerExtent));
            double r = System.Math.Max(0, System.Math.Min(radius, System.Math.Max(clampR, 0)));
            double left = centerX - width / 2, right = centerX + width / 2;
            double corner = r * CornerExtent, control = corner * CornerControl;
            double ka = notch * CircleKappa;
            double bottom = height;
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                // When the outline is open, the top edge between the two shoulder tips is never
                // drawn.
                c.BeginFigure(new Point(left - notch, 0), closed, closed);
                c.BezierTo(new Point(left - notch + ka, 0), new Point(left, notch - ka), new Point(left, notch), true, true);
                c.LineTo(new Point(left, bottom - corner), true, true);
                c.BezierTo(new Point(left, bottom - corner + control), new Point(left + corner - control, bottom), new Point(left + corner, bottom), true, true);
                c.LineTo(new Point(right - corner, bottom), true, true);
                c.BezierTo(new Point(right - corner + control, bottom), new Point(right, bottom - corner + control), new Point(right, bottom - corner), true, true);
                c.LineTo(new Point(right, notch), true, true);
                c.BezierTo(new Point(right, notch - ka), new Point(right + notch - ka, 0), new Point(right + notch, 0), true, true);
            }
            g.Freeze();
            return g;
        }
    }
}
