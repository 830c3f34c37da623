/*
 * Carries one sample of attitude, speed, accelerations and event counts and levels, and blends two
 * samples to get values for in-between times. ExternalSimSender reads a subset of these fields
 * into its packet.
 */
namespace BelbeRio.Core
{
    public struct TelemetryFrame
    {
        public int TimeMs;
        public double PitchDegrees;
        public double YawDegrees;
        public double RollDegrees;
        public double SpeedKmh;
        public double SurgeMs2;
        public double SwayMs2;
        public double HeaveMs2;
        public float PrimaryCount;
        public float PrimaryImpulse;
        public float SecondaryCount;
        public float SecondaryImpulse;
        public float HitCount;
        public float HitStrength;
        public float HitImpulse;
        public float CollisionCount;
        public float CollisionStrength;
        public float CollisionImpulse;

        /// <summary>
        /// Linear blend between two frames; yaw takes the shorter way
        /// round, and counts and levels come from the first frame.
        /// </summary>
        public static TelemetryFrame Lerp(TelemetryFrame a, TelemetryFrame b, double f)
        {
            // f is not clamped, so values outside 0 to 1 extrapolate the blended fields, while the
            // event fields are copied from a whatever f is.
            return new TelemetryFrame
            {
                TimeMs = (int)(a.TimeMs + f * (b.TimeMs - a.TimeMs)),
                PitchDegrees = a.PitchDegrees + f * (b.PitchDegrees - a.PitchDegrees),
                YawDegrees = Mod360(a.YawDegrees + f * Angles.Wrap180(b.YawDegrees - a.YawDegrees)),
                RollDegrees = a.RollDegrees + f * (b.RollDegrees - a.RollDegrees),
                SpeedKmh = a.SpeedKmh + f * (b.SpeedKmh - a.SpeedKmh),
                SurgeMs2 = a.SurgeMs2 + f * (b.SurgeMs2 - a.SurgeMs2),
                SwayMs2 = a.SwayMs2 + f * (b.SwayMs2 - a.SwayMs2),
                HeaveMs2 = a.HeaveMs2 + f * (b.HeaveMs2 - a.HeaveMs2),
                PrimaryCount = a.PrimaryCount,
                PrimaryImpulse = a.PrimaryImpulse,
                SecondaryCount = a.SecondaryCount,
                SecondaryImpulse = a.SecondaryImpulse,
                HitCount = a.HitCount,
                HitStrength = a.HitStrength,
                HitImpulse = a.HitImpulse,
                CollisionCount = a.CollisionCount,
                CollisionStrength = a.CollisionStrength,
                CollisionImpulse = a.CollisionImpulse,
            };
        }

        private static double Mod360(double x)
        {
            // The C# remainder keeps the dividend's sign, so -10 gives -10 and is shifted to 350,
            // while 370 gives 10.
            double m = x % 360.0;
            return m < 0 ? m + 360.0 : m;
        }
    }
}
