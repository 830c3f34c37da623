/*
 * Drives a running Bridge over loopback through BridgeLoop: each test sends SRS datagrams from the
 * game socket to the bridge's listen port and reads ExternalSim packets back on the Sim socket,
 * decoding fields at the Loop offsets. BridgeLoop's constructor applies setting changes before
 * Start and returns only after the bridge logs a line starting with "Listening", so every Send in
 * a test body reaches a bound port. Next blocks for at most the 2 s receive timeout, so a packet
 * that never comes fails the test with a socket exception instead of hanging it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using BelbeRio.Core;
using Xunit;

namespace BelbeRio.Tests
{
    /// <summary>A Bridge on BridgeSettings, between a game and a SimHub port on loopback.</summary>
    public class BridgeTests
    {
        [Fact]
        public void LegacyPacketIsForwardedAsExternalSim()
        {
            using (BridgeLoop loop = new BridgeLoop())
            {
                // Expects pitch 40 to come out as -40, yaw -30 wrapped to 330 and speed -50 as 50,
                // with the accelerations passed through unchanged; roll traces as asin(0.5 ×
                // 0.766) ≈ 22.52°.
                loop.Send(Udp.Legacy(pitch: 40, roll: 30, yaw: -30, speed: -50, lat: 1, vert: 2, lon: 3));
                byte[] p = loop.Next();
                // The packet must have ExternalSim's fixed length and carry its two signature
                // words at bytes 0 and 4.
                Assert.Equal(ExternalSimSender.PacketLength, p.Length);
                Assert.Equal(ExternalSimSender.GameSignature, BitConverter.ToUInt32(p, 0));
                Assert.Equal(ExternalSimSender.TelemetrySignature, BitConverter.ToUInt32(p, 4));
                // A live feed leaves the paused byte at 0.
                Assert.Equal(0, p[Loop.Paused]);
                Assert.Equal(-40, Udp.Float(p, Loop.Pitch));
                // asin(sin 30° · cos 40°)
                Assert.Equal(22.52, Udp.Float(p, Loop.Roll), 2);
                Assert.Equal(330, Udp.Float(p, Loop.Yaw));
                Assert.Equal(50, Udp.Float(p, Loop.Speed));
                Assert.Equal(1, Udp.Float(p, Loop.Sway));
                Assert.Equal(2, Udp.Float(p, Loop.Heave));
                Assert.Equal(3, Udp.Float(p, Loop.Surge));
            }
        }

        [Fact]
        public void QuietPortSendsAPausedNeutralFrameAndDisconnects()
        {
            // Sets StaleSeconds to 0.2 so that a port which goes quiet becomes stale within the
            // test's time.
            using (BridgeLoop loop = new BridgeLoop(s => s.StaleSeconds = 0.2))
            {
                loop.Send(Udp.Legacy(10));
                Assert.Equal(0, loop.Next()[Loop.Paused]);
                // The next packet after the feed stops is expected to be paused, with pitch reset
                // to 0, and Connected then turns false, polled for up to 3 s.
                byte[] quiet = loop.Next();
                Assert.Equal(1, quiet[Loop.Paused]);
                Assert.Equal(0, Udp.Float(quiet, Loop.Pitch));
                Udp.Until(() => !loop.Bridge.Connected);
            }
        }

        [Fact]
        public void OtherLengthsAndMagicAreRejected()
        {
            using (BridgeLoop loop = new BridgeLoop())
            {
                // 100 bytes matches neither SRS length; the second buffer has the packed length
                // but lacks the "api" text that Udp.Srs writes at its start.
                loop.Send(new byte[100]);
                loop.Send(new byte[SrsPacket.PackedLength]);
                Udp.Until(() => loop.Bridge.RejectedPackets == 2);
                // After both packets are counted as rejected, the 200 ms wait gives time for any
                // packet that was sent by mistake, which Available would then show.
                Thread.Sleep(200);
                Assert.Equal(0, loop.Sim.Available);
            }
        }

        [Fact]
        public void LayoutSwitchesOnlyAfterFivePacketsInARow()
        {
            // Upsample is off, so the bridge does not add interpolated frames between the real
            // ones here.
            using (BridgeLoop loop = new BridgeLoop(s => s.Upsample = false))
            {
                byte[] legacy = Udp.Legacy(10), expanded = Udp.Expanded(0, 5, 6, 7, 100);
                loop.Send(legacy);
                loop.Next();
                // In each round, four Expanded packets followed by a Legacy one break the run, so
                // after two rounds the layout must still be Srs.
                for (int round = 0; round < 2; round++)
                {
                    for (int i = 0; i < 4; i++) loop.Send(expanded);
                    loop.Send(legacy);
                    loop.Next();
                }
                Assert.Equal(TelemetryLayout.Srs, loop.Bridge.Layout);

                // Five Expanded packets in a row are enough to switch the layout.
                for (int i = 0; i < 5; i++) loop.Send(expanded);
                Udp.Until(() => loop.Bridge.Layout == TelemetryLayout.Expanded);
            }
        }

        [Fact]
        public void SlowFeedIsUpsampledMidpointFirst()
        {
            // Default settings, so upsampling is on.
            using (BridgeLoop loop = new BridgeLoop())
            {
                loop.Send(Udp.Legacy(10));
                Assert.Equal(-10, Udp.Float(loop.Next(), Loop.Pitch));
                loop.Send(Udp.Legacy(20));
                // The second real frame is preceded by the midpoint between pitch -10 and -20.
                Assert.Equal(-15, Udp.Float(loop.Next(), Loop.Pitch));
                Stopwatch held = Stopwatch.StartNew();
                Assert.Equal(-20, Udp.Float(loop.Next(), Loop.Pitch));
                // the real frame is due half a period (about 15 ms) later, not when the 100 ms wait ends
                Assert.InRange(held.ElapsedMilliseconds, 0, 70);
            }
        }

        /// <summary>
        /// The same pitch 10, resent every 50 ms for 1.4 s, must end up marked paused, as a frame
        /// that is no longer moving; the next packet with a new pitch clears the pause and raises
        /// the discontinuity counter at offset 51 by one.
        /// </summary>
        [Fact]
        public void FrozenFeedIsPausedUntilItMovesAgain()
        {
            using (BridgeLoop loop = new BridgeLoop(s => s.Upsample = false))
            {
                byte[] p = null;
                DateTime end = DateTime.UtcNow.AddSeconds(1.4);
                while (DateTime.UtcNow < end)
                {
                    loop.Send(Udp.Legacy(10));
                    p = loop.Next();
                    Thread.Sleep(50);
                }
                Assert.Equal(1, p[Loop.Paused]);
                uint session = BitConverter.ToUInt32(p, Loop.Discontinuity);

                loop.Send(Udp.Legacy(11));
                p = loop.Next();
                Assert.Equal(0, p[Loop.Paused]);
                Assert.Equal(session + 1, BitConverter.ToUInt32(p, Loop.Discontinuity));
            }
        }
    }
}
