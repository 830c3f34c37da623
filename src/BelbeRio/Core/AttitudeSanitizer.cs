namespace BelbeRio.Core
{
    /// <summary>
    /// Keeps yaw and roll from snapping. Once pitch passes the full angle
    /// the last yaw and roll are held; otherwise both are rate-limited,
    /// with a slower rate while recovering from a hold.
    /// </summary>
    public class AttitudeSanitizer
    {
        private readonly double _start;
        private readonly double _full;
        private readonly double _recovery;
        private readonly double _maxRate;
        private double _roll;
        private double _yaw;
        private bool _have;
        private bool _locked;

        /// <summary>True while pitch is beyond the start angle.</summary>
        public bool Guarded { get; private set; }

        public AttitudeSanitizer(double start = 60.0, double full = 80.0,
            double recovery = 90.0, double maxRate = 540.0)
        {
            _start = start;
            _full = full;
            _recovery = recovery;
            _maxRate = maxRate;
        }

        public void Reset()
        {
            _have = false;
            _locked = false;
            Guarded = false;
        }

        /// <summary>Filters yaw and roll in place; pitch is the anomaly signal.</summary>
        public void Process(double pitch, ref double yaw, ref double roll, double dt)
        {
            if (!_have)
            {
                _roll = roll;
                _yaw = yaw;
                _have = true;
                Guarded = false;
                return;
            }

            // Weight runs 0 at start to 1 at full; with 60 and 80, pitch 70 gives 0.5. The 1e-6
            // floor keeps full equal to start from dividing by zero.
            double w = (System.Math.Abs(pitch) - _start) / System.Math.Max(1e-6, _full - _start);
            w = System.Math.Max(0.0, System.Math.Min(1.0, w));

            // Stored yaw and roll stay frozen while locked, so recovery starts from the last
            // accepted attitude.
            if (w >= 1.0)
            {
                _locked = true;
                Guarded = true;
                yaw = _yaw;
                roll = _roll;
                return;
            }

            // A dt of zero or below still allows 0.001 s of movement, so the output can never
            // stick.
            double limit = (_locked ? _recovery : _maxRate) * System.Math.Max(dt, 0.001);
            _roll = Step(_roll, roll, limit);
            double prevYaw = _yaw;
            _yaw = Step(_yaw, yaw, limit);

            // The lock clears once the incoming yaw moves no more than one step from the previous
            // output, so the slower rate lasts only while yaw is still catching up.
            if (_locked && System.Math.Abs(Angles.Wrap180(yaw - prevYaw)) <= limit)
            {
                _locked = false;
            }

            yaw = _yaw;
            roll = _roll;
            // Guarded turns true from the start angle, before the hold begins at full.
            Guarded = w > 0.0;
        }

        /// <summary>
        /// Steps along the shorter way round, so moving from 179 to -179 is 2 degrees, not 358.
        /// </summary>
        private static double Step(double current, double target, double limit)
        {
            double d = Angles.Wrap180(target - current);
            if (d > limit) d = limit;
            else if (d < -limit) d = -limit;
            return Angles.Wrap180(current + d);
        }
    }
}
