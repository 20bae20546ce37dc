/*
 * Animates one number with a damped spring: callers set Target, call Step with each frame's
 * elapsed seconds and read Value, while SnapTo jumps with no motion. The force assumes unit mass,
 * so Stiffness and Damping act directly on acceleration.
 */
using System;

namespace SirenDesktop
{
    /// <summary>
    /// Damped spring advanced from the render tick. Retargeting mid-flight carries the
    /// existing velocity — interruption feels like motion continuing, never a snap.
    /// </summary>
    public sealed class Spring
    {
        /// <summary>
        /// A 0.02 s frame runs ceil(4.8) = 5 sub-steps of 0.004 s, which keeps stiff springs stable
        /// on long frames.
        /// </summary>
        private const double MaxSubStep = 1.0 / 240.0;
        private readonly double restDelta;

        public Spring(double value, double stiffness, double damping, double restDelta = 0.25)
        {
            Value = Target = value;
            Stiffness = stiffness;
            Damping = damping;
            this.restDelta = restDelta;
        }

        public double Value { get; private set; }
        public double Velocity { get; private set; }
        public double Target { get; set; }
        public double Stiffness { get; set; }
        public double Damping { get; set; }

        public bool IsAtRest { get { return Value == Target && Velocity == 0; } }

        public void SnapTo(double value)
        {
            Value = Target = value;
            Velocity = 0;
        }

        public void Step(double seconds)
        {
            if (IsAtRest || seconds <= 0) return;
            int steps = (int)Math.Ceiling(seconds / MaxSubStep);
            double sub = seconds / steps;
            for (int i = 0; i < steps; i++)
            {
                // Velocity is updated before position, so each position step uses the new
                // velocity.
                double force = -Stiffness * (Value - Target) - Damping * Velocity;
                Velocity += force * sub;
                Value += Velocity * sub;
            }
            // Settling clamps exactly onto Target, which is what lets the exact comparison in
            // IsAtRest become true; with Smooth's 0.004 the speed must fall under 0.016.
            if (Math.Abs(Value - Target) < restDelta && Math.Abs(Velocity) < restDelta * 4)
            {
                Value = Target;
                Velocity = 0;
            }
        }

        /// <summary>
        /// Damping ratio 24/(2√300) ≈ 0.69, so Bouncy overshoots; Smooth's 40/(2√400) = 1 is
        /// critically damped.
        /// </summary>
        public static Spring Bouncy(double value) { return new Spring(value, 300, 24); }
        public static Spring Smooth(double value) { return new Spring(value, 400, 40, 0.004); }
    }
}
