/*
 * Builds one fixed-size UDP datagram per telemetry frame and sends it to the configured endpoint.
 * The constructor sets the target, draws a random emitter id that stays fixed for the sender's
 * lifetime, and opens the first session. NewSession draws a new session id, restarts the
 * elapsed-time clock and increments the discontinuity counter. Send fills one reused buffer field
 * by field through the Write overloads and CopyIn, each advancing a shared offset, then sends
 * exactly PacketLength bytes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BelbeRio.Core
{
    /// <summary>
    /// Sends telemetry frames as fixed-length UDP packets in the
    /// external sim API format.
    /// </summary>
    public class ExternalSimSender : IDisposable
    {
        public const string DefinitionUniqueId = "971ee505-8741-4fe4-9dc8-9df425e07242";
        public const uint GameSignature = 414362790u;
        public const uint TelemetrySignature = 1011715725u;
        /// <summary>
        /// The fields written by Send add up to exactly 211 bytes; adding or widening a field
        /// without raising this makes a block copy run past the buffer end and throw.
        /// </summary>
        public const int PacketLength = 211;
        public const int DefaultPort = 30777;

        private readonly UdpClient _socket = new UdpClient();
        private readonly byte[] _buffer = new byte[PacketLength];
        private readonly Random _random = new Random();
        private IPEndPoint _target;
        private ulong _emitter;
        private ulong _session;
        /// <summary>
        /// Incremented before each write, so the first packet carries 1; NewSession does not reset
        /// it.
        /// </summary>
        private ulong _counter;
        /// <summary>
        /// Starts at zero and is raised by the constructor's NewSession call, so the first session
        /// sends 1.
        /// </summary>
        private uint _discontinuity;
        private DateTime _sessionStart;

        public ExternalSimSender(string host, int port)
        {
            SetTarget(host, port);
            _emitter = NextId();
            NewSession();
        }

        public void SetTarget(string host, int port)
        {
            // IPAddress.Parse accepts only a literal address, not a host name, and throws
            // FormatException otherwise.
            _target = new IPEndPoint(IPAddress.Parse(host), port);
        }

        /// <summary>
        /// Starts a new session id and bumps the discontinuity counter.
        /// </summary>
        public void NewSession()
        {
            _session = NextId();
            _sessionStart = DateTime.UtcNow;
            _discontinuity++;
        }

        public void Send(TelemetryFrame frame, bool paused)
        {
            // Every call writes into the same buffer, so calls must not overlap.
            int o = 0;
            Write(ref o, GameSignature);
            Write(ref o, TelemetrySignature);
            Write(ref o, (ushort)1);
            Write(ref o, (ushort)0);
            Write(ref o, _emitter);
            _buffer[o++] = 0x00;
            Write(ref o, ++_counter);
            _buffer[o++] = 0x01;
            _buffer[o++] = (byte)(paused ? 1 : 0);
            Write(ref o, _session);
            _buffer[o++] = 0x00;
            _buffer[o++] = (byte)(paused ? 0 : 1);
            _buffer[o++] = 0x00;
            _buffer[o++] = 0x00;
            // Seconds since the last NewSession, written as an 8-byte double.
            Write(ref o, (DateTime.UtcNow - _sessionStart).TotalSeconds);
            Write(ref o, _discontinuity);
            Write(ref o, frame.TimeMs);
            Write(ref o, 0f);
            Write(ref o, 0f);
            Write(ref o, 0f);
            Write(ref o, 0f);
            Write(ref o, 0f);
            Write(ref o, 0f);
            Write(ref o, (float)frame.PitchDegrees);
            Write(ref o, (float)frame.YawDegrees);
            Write(ref o, (float)frame.RollDegrees);
            Write(ref o, (float)frame.SpeedKmh);
            Write(ref o, 0f);
            Write(ref o, (float)frame.SurgeMs2);
            Write(ref o, (float)frame.SwayMs2);
            Write(ref o, (float)frame.HeaveMs2);
            Write(ref o, frame.PrimaryCount);
            Write(ref o, frame.PrimaryImpulse);
            Write(ref o, 0f);
            Write(ref o, 0f);
            Write(ref o, 0f);
            // A bare 0 is an int literal, so it picks the int overload and writes four bytes, the
            // same width as 0f.
            Write(ref o, 0);
            Write(ref o, 0);
            Write(ref o, frame.SecondaryCount);
            Write(ref o, 0f);
            Write(ref o, 0);
            Write(ref o, 0f);
            Write(ref o, 0f);
            Write(ref o, 0f);
            Write(ref o, 0f);
            Write(ref o, 0);
            Write(ref o, 0f);
            Write(ref o, 0);
            Write(ref o, 0);
            Write(ref o, 0f);
            Write(ref o, 0f);
            Write(ref o, 0f);
            Write(ref o, 0f);
            WriteUtf8z(ref o, "N", 8);

            _socket.Send(_buffer, PacketLength, _target);
        }

        private ulong NextId()
        {
            var bytes = new byte[8];
            _random.NextBytes(bytes);
            var id = BitConverter.ToUInt64(bytes, 0);
            // Zero is mapped to 1, so an id is never zero.
            return id != 0 ? id : 1;
        }

        /// <summary>
        /// Each overload writes BitConverter's bytes in the machine's byte order, and the value's
        /// type fixes the width.
        /// </summary>
        private void Write(ref int o, uint v) { CopyIn(BitConverter.GetBytes(v), ref o); }
        private void Write(ref int o, int v) { CopyIn(BitConverter.GetBytes(v), ref o); }
        private void Write(ref int o, ushort v) { CopyIn(BitConverter.GetBytes(v), ref o); }
        private void Write(ref int o, ulong v) { CopyIn(BitConverter.GetBytes(v), ref o); }
        private void Write(ref int o, float v) { CopyIn(BitConverter.GetBytes(v), ref o); }
        private void Write(ref int o, double v) { CopyIn(BitConverter.GetBytes(v), ref o); }

        private void CopyIn(byte[] src, ref int o)
        {
            Buffer.BlockCopy(src, 0, _buffer, o, src.Length);
            o += src.Length;
        }

        private void WriteUtf8z(ref int o, string text, int width)
        {
            Array.Clear(_buffer, o, width);
            var bytes = Encoding.UTF8.GetBytes(text ?? "");
            // At most width minus one bytes are copied, so at least one zero byte always follows
            // the text; longer text is cut off.
            var n = Math.Min(bytes.Length, width - 1);
            Buffer.BlockCopy(bytes, 0, _buffer, o, n);
            // The offset moves by the full width whatever the text length, which keeps later
            // fields at fixed positions.
            o += width;
        }

        public void Dispose()
        {
            _socket.Close();
        }
    }
}
