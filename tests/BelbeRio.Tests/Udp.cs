using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BelbeRio.Core;
using Xunit;

namespace BelbeRio.Tests
{
    /// <summary>Loopback helpers: free ports, SRS datagrams from the game, ExternalSim packets read back.</summary>
    static class Udp
    {
        public static int FreePort()
        {
            using (UdpClient probe = new UdpClient(0)) return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        /// <summary>
        /// An SRS datagram of the given length (233 packed, 236 aligned) whose data block holds the
        /// given slots.
        /// </summary>
        public static byte[] Srs(int length, params float[] block)
        {
            byte[] data = new byte[length];
            Encoding.ASCII.GetBytes("api").CopyTo(data, 0);
            int start = length == SrsPacket.AlignedLength ? 160 : 157;
            for (int i = 0; i < block.Length; i++) BitConverter.GetBytes(block[i]).CopyTo(data, start + 4 * i);
            return data;
        }

        /// <summary>A legacy packet: speed, rpm, maxRpm, gear, pitch, roll, yaw, lateral velocity, accelerations.</summary>
        public static byte[] Legacy(float pitch, float roll = 0, float yaw = 0, float speed = 0, float lat = 0, float vert = 0, float lon = 0)
        {
            return Srs(SrsPacket.PackedLength, speed, 0, 0, 0, pitch, roll, yaw, 0, lat, vert, lon);
        }

        /// <summary>An aligned Expanded packet with the firing counter in slot 13.</summary>
        public static byte[] Expanded(int firing, params float[] slots)
        {
            byte[] data = Srs(SrsPacket.AlignedLength, slots);
            BitConverter.GetBytes(firing).CopyTo(data, 160 + 4 * 13);
            return data;
        }

        public static void Until(Func<bool> done, Action step = null)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(3);
            while (!done() && DateTime.UtcNow < end)
            {
                if (step != null) step();
                Thread.Sleep(20);
            }
            Assert.True(done());
        }

        public static float Float(byte[] packet, int offset) { return BitConverter.ToSingle(packet, offset); }
    }

    /// <summary>Plays the game and SimHub's ExternalSim port around whatever listens on ListenPort.</summary>
    class Loop : IDisposable
    {
        // ExternalSim packet offsets, as ExternalSimSender.Send writes them
        public const int Paused = 30, Discontinuity = 51, Pitch = 83, Yaw = 87, Roll = 91, Speed = 95, Surge = 103, Sway = 107, Heave = 111;

        public readonly int ListenPort = Udp.FreePort();
        public readonly UdpClient Sim = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        readonly UdpClient _game = new UdpClient();

        public Loop() { Sim.Client.ReceiveTimeout = 2000; }

        public int SimPort { get { return ((IPEndPoint)Sim.Client.LocalEndPoint).Port; } }

        public void Send(byte[] datagram) { _game.Send(datagram, datagram.Length, "127.0.0.1", ListenPort); }

        public byte[] Next()
        {
            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
            return Sim.Receive(ref from);
        }

        public virtual void Dispose() { _game.Close(); Sim.Close(); }
    }

    /// <summary>A running Bridge on BridgeSettings that point it at the loop.</summary>
    class BridgeLoop : Loop
    {
        public readonly BridgeSettings Settings = new BridgeSettings();
        public readonly Bridge Bridge;

        public BridgeLoop(Action<BridgeSettings> change = null)
        {
            Settings.ListenPort = ListenPort;
            Settings.SimHubPort = SimPort;
            if (change != null) change(Settings);
            ManualResetEventSlim listening = new ManualResetEventSlim();
            Bridge = new Bridge(Settings, line => { if (line.StartsWith("Listening")) listening.Set(); });
            Bridge.Start();
            Assert.True(listening.Wait(3000));
        }

        public override void Dispose() { Bridge.Stop(); base.Dispose(); }
    }
}
