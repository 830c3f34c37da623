/*
 * Checks the parsing and conditioning classes directly, with no sockets involved.
 * SrsPacket.TryParse chooses the layout from the datagram length, using the block offsets that
 * Udp.Srs writes (157 packed, 160 aligned). AccelConditioner changes a three-axis array in place,
 * AttitudeSanitizer adjusts yaw and roll by ref for a given pitch and frame time, and
 * TelemetryFrame.Lerp blends two frames.
 */
using BelbeRio.Core;
using Xunit;

namespace BelbeRio.Tests
{
    /// <summary>The conditioning rules that the bridge's jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void SrsPacketLayoutComesFromTheBlockAndNaNAccelReadsZero()
        {
            SrsPacket legacy, expanded;
            Assert.True(SrsPacket.TryParse(Udp.Legacy(12), SrsPacket.PackedLength, out legacy));
            Assert.Equal(TelemetryLayout.Srs, legacy.Layout);
            Assert.Equal(12, legacy.Pitch);

            // A NaN in slot 5 must read as 0 lateral acceleration.
            byte[] data = Udp.Srs(SrsPacket.AlignedLength, 12, 0, 0, 100, 40, float.NaN);
            Assert.True(SrsPacket.TryParse(data, data.Length, out expanded));
            Assert.Equal(TelemetryLayout.Expanded, expanded.Layout);
            Assert.Equal(12, expanded.Pitch);
            Assert.Equal(2, expanded.LongitudinalAcc, 4);
            Assert.Equal(0, expanded.LateralAcc);
        }

        /// <summary>
        /// Process overwrites the array it is given, so the helper returns that same array.
        /// </summary>
        static double[] Process(AccelConditioner c, double x, double y, double z)
        {
            double[] v = { x, y, z };
            c.Process(v);
            return v;
        }

        [Fact]
        public void AccelSpikeAtTheClampIsHeldAtMostMaxHoldFrames()
        {
            AccelConditioner c = new AccelConditioner(1, 2);
            Process(c, 0, 0, 0);
            // After a zero frame, a jump to 10 on two axes at once is held at the previous 0 for
            // exactly two frames (the second argument), and the third frame passes.
            Assert.Equal(new double[] { 0, 0, 0 }, Process(c, 10, 10, 0));
            Assert.Equal(new double[] { 0, 0, 0 }, Process(c, 10, 10, 0));
            Assert.Equal(new double[] { 10, 10, 0 }, Process(c, 10, 10, 0));
            // one axis alone is a spike only when it jumps very far, and the second never does
            Assert.Equal(new double[] { 10, 10, 0 }, Process(c, -10, 10, 0));
            Assert.Equal(new double[] { 10, -10, 0 }, Process(c, 10, -10, 0));

            // With a hold of 0, the same jump passes at once.
            AccelConditioner noHold = new AccelConditioner(1, 0);
            Process(noHold, 0, 0, 0);
            Assert.Equal(new double[] { 10, 10, 0 }, Process(noHold, 10, 10, 0));
        }

        [Fact]
        public void AccelWarmUpAveragesFilledSlotsOnly()
        {
            AccelConditioner c = new AccelConditioner(4, 0);
            Process(c, 4, 0, 0);
            // With a window of 4 but only two samples, the average is (4 + 8) / 2 = 6, not 12 / 4
            // = 3.
            Assert.Equal(6, Process(c, 8, 0, 0)[0]);
        }

        [Fact]
        public void AttitudeIsHeldPastFullPitchAndRateLimited()
        {
            AttitudeSanitizer s = new AttitudeSanitizer(60, 80, 90, 540);
            double yaw = 0, roll = 0;
            s.Process(0, ref yaw, ref roll, 0.01);

            yaw = 20; roll = 20;
            // At 0.01 s per frame, the 20° steps are cut to 5.4°, which is 540 × 0.01.
            s.Process(0, ref yaw, ref roll, 0.01);
            Assert.Equal(5.4, yaw, 6);
            Assert.Equal(5.4, roll, 6);

            yaw = 90; roll = 90;
            // Pitch 85 sets Guarded and holds yaw at 5.4.
            s.Process(85, ref yaw, ref roll, 0.01);
            Assert.True(s.Guarded);
            Assert.Equal(5.4, yaw, 6);

            // recovering from the hold at the slower rate
            yaw = 20; roll = 20;
            // Coming out of the hold, yaw moves only 0.9°, from 5.4 to 6.3, which is 90 × 0.01.
            s.Process(0, ref yaw, ref roll, 0.01);
            Assert.Equal(6.3, yaw, 6);
            Assert.False(s.Guarded);

            AttitudeSanitizer round = new AttitudeSanitizer();
            yaw = 179;
            round.Process(0, ref yaw, ref roll, 0.001);
            // From 179 to -179 the shorter way crosses ±180, so yaw rises by 0.54° (540 × 0.001)
            // to 179.54 rather than falling toward 0.
            yaw = -179;
            round.Process(0, ref yaw, ref roll, 0.001);
            Assert.Equal(179.54, yaw, 6);
        }

        [Fact]
        public void LerpTakesYawTheShorterWay()
        {
            TelemetryFrame a = new TelemetryFrame { YawDegrees = 350 }, b = new TelemetryFrame { YawDegrees = 30 };
            // 350 and 30 are 40° apart across 360, so the halfway point is 10, not 190.
            Assert.Equal(10, TelemetryFrame.Lerp(a, b, 0.5).YawDegrees, 6);
        }
    }
}
