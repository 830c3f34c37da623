using System;

namespace BelbeRio.Core
{
  public static class Angles
  {
    public static double Wrap180(double degrees)
    {
      // Result lies in [-180, 180): 190 becomes -170.
      double w = (degrees + 180.0) % 360.0;
      if (w < 0) w += 360.0;
      return w - 180.0;
    }

    /// <summary>Bank angle from body roll and pitch: sin(bank) = cos(pitch)·sin(rollBody)
    /// (the cos(pitch) foreshortens body roll onto the lateral axis).
    /// </summary>
    public static double TiltRoll(double rollDeg, double pitchDeg)
    {
      // Clamped so rounding can't push Asin past ±1 and return NaN; with pitch 90 the bank is 0
      // whatever the roll.
      double sinBank = Math.Sin(rollDeg * Math.PI / 180.0) * Math.Cos(pitchDeg * Math.PI / 180.0);
      return Math.Asin(Math.Max(-1.0, Math.Min(1.0, sinBank))) * 180.0 / Math.PI;
    }
  }
}
