using System;
using System.Text;

namespace BelbeRio.Core
{
    /// <summary>
    /// Which data block layout a packet carries.
    /// </summary>
    public enum TelemetryLayout
    {
        Unknown,
        /// <summary>
        /// Legacy layout: named fields read one after another.
        /// </summary>
        Srs,
        /// <summary>
        /// Expanded layout: a block of numbered float slots.
        /// </summary>
        Expanded,
    }

    /// <summary>
    /// SRS UDP packet: three magic bytes, a version int, three 50-byte
    /// name strings, then the data block. The legacy block goes speed,
    /// rpm, maxRpm, gear, pitch, roll, yaw, then lateral velocity and
    /// lateral, vertical, longitudinal accelerations - gear as an int
    /// rather than a float.
    /// </summary>
    public struct SrsPacket
    {
        public int Version;
        public string Game;
        public string Vehicle;
        public string Location;
        public TelemetryLayout Layout;
        public float Speed;
        public float Pitch;
        public float Roll;
        public float Yaw;
        public float Rpm;
        public float MaxRpm;
        public int Gear;
        public float LateralVelocity;
        public float LateralAcc;
        public float VerticalAcc;
        public float LongitudinalAcc;
        /// <summary>
        /// Every numbered slot of the expanded packet, unconverted.
        /// </summary>
        public float[] Raw;
        /// <summary>The same slots read as raw 32-bit integers.</summary>
        public int[] RawBits;

        public const int PackedLength = 233;
        /// <summary>
        /// The aligned variant carries one extra byte before the version
        /// and two padding bytes between the names and the data block.
        /// </summary>
        public const int AlignedLength = 236;
        /// <summary>
        /// Number of slots in the expanded data block.
        /// </summary>
        public const int ExpandedSlots = 19;
        /// <summary>
        /// Scale from expanded acceleration units to m/s².
        /// </summary>
        public const float ExpandedAccelScale = 0.05f;
        /// <summary>
        /// Expanded accelerations are clamped to ± this value in m/s².
        /// </summary>
        public const float AccelClamp = 10f;

        /// <summary>
        /// Parses the 233-byte packet and the 236-byte aligned variant.
        /// </summary>
        public static bool TryParse(byte[] data, int length, out SrsPacket packet)
        {
            packet = new SrsPacket();
            // Any other length is rejected before indexing, so every read below stays in range.
            if (length != PackedLength && length != AlignedLength) return false;
            if (data[0] != 'a' || data[1] != 'p' || data[2] != 'i') return false;

            // The aligned variant starts the version at offset 4; the packed form at 3.
            int offset = length == AlignedLength ? 4 : 3;
            packet.Version = BitConverter.ToInt32(data, offset); offset += 4;
            packet.Game = ReadString(data, ref offset, 50);
            packet.Vehicle = ReadString(data, ref offset, 50);
            packet.Location = ReadString(data, ref offset, 50);

            // After the names the block starts at 157 packed and 160 aligned; both lengths leave
            // 76 bytes, exactly 19 four-byte slots.
            if (length == AlignedLength) offset += 2;

            int block = offset;
            // The layout is guessed from the bytes, since the header has no field that names it.
            packet.Layout = LooksLikeSrs(data, block)
                ? TelemetryLayout.Srs : TelemetryLayout.Expanded;

            if (packet.Layout == TelemetryLayout.Srs)
            {
                packet.Speed = BitConverter.ToSingle(data, offset); offset += 4;
                packet.Rpm = BitConverter.ToSingle(data, offset); offset += 4;
                packet.MaxRpm = BitConverter.ToSingle(data, offset); offset += 4;
                // Gear is an int, so the legacy reads depend on this order.
                packet.Gear = BitConverter.ToInt32(data, offset); offset += 4;
                packet.Pitch = BitConverter.ToSingle(data, offset); offset += 4;
                packet.Roll = BitConverter.ToSingle(data, offset); offset += 4;
                packet.Yaw = BitConverter.ToSingle(data, offset); offset += 4;
                packet.LateralVelocity = BitConverter.ToSingle(data, offset); offset += 4;
                packet.LateralAcc = BitConverter.ToSingle(data, offset); offset += 4;
                packet.VerticalAcc = BitConverter.ToSingle(data, offset); offset += 4;
                packet.LongitudinalAcc = BitConverter.ToSingle(data, offset);
            }
            else
            {
                packet.Raw = new float[ExpandedSlots];
                packet.RawBits = new int[ExpandedSlots];
                for (int i = 0; i < ExpandedSlots; i++)
                {
                    packet.Raw[i] = BitConverter.ToSingle(data, block + 4 * i);
                    // The same 4 bytes are kept twice because an integer stored in a slot reads as
                    // a tiny or NaN float.
                    packet.RawBits[i] = BitConverter.ToInt32(data, block + 4 * i);
                }

                // Slots 0..6: pitch, roll, yaw, speed, then the
                // longitudinal, lateral and vertical accelerations,
                // which are scaled and clamped.
                packet.Pitch = packet.Raw[0];
                packet.Roll = packet.Raw[1];
                packet.Yaw = packet.Raw[2];
                packet.Speed = packet.Raw[3];
                // Legacy accelerations are neither scaled nor clamped; only the expanded layout
                // goes through ClampAccel.
                packet.LongitudinalAcc = ClampAccel(packet.Raw[4]);
                packet.LateralAcc = ClampAccel(packet.Raw[5]);
                packet.VerticalAcc = ClampAccel(packet.Raw[6]);
            }

            return true;
        }

        /// <summary>
        /// Scales an expanded acceleration to m/s² and clamps it to
        /// [-AccelClamp, AccelClamp]; NaN reads as zero.
        /// </summary>
        private static float ClampAccel(float expandedUnits)
        {
            float value = expandedUnits * ExpandedAccelScale;
            // NaN is checked because Math.Max and Math.Min do not drop it.
            if (float.IsNaN(value)) return 0f;
            // Raw 300 scales to 15 and clamps to 10; raw -40 gives -2.
            return Math.Max(-AccelClamp, Math.Min(AccelClamp, value));
        }

        private static bool LooksLikeSrs(byte[] data, int block)
        {
            // Twelve zero bytes after the first slot mark the legacy layout.
            for (int i = block + 4; i < block + 16; i++)
            {
                if (data[i] != 0) return false;
            }
            return true;
        }

        private static string ReadString(byte[] data, ref int offset, int width)
        {
            int end = offset;
            while (end < offset + width && data[end] != 0) end++;
            var s = Encoding.UTF8.GetString(data, offset, end - offset);
            offset += width;
            return s;
        }
    }
}
