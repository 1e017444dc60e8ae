using UnityEngine;

namespace MuckAscendant.Core
{
    /// <summary>
    /// A mod packet's wire value that failed the strict readers below: out of range, non-finite or missing. The receive wrapper counts the drop and moves on, so one broken packet can never take a client or the host down.
    /// </summary>
    public sealed class NetFormatException : System.Exception
    {
        public NetFormatException(string message) : base(message)
        {
        }
    }

    public static class NetRead
    {
        /// <summary>Positions beyond this on any axis are rejected as unreachable.</summary>
        public const float WorldLimit = 5000f;

        /// <summary>
        /// False for a null packet or a negative count.
        /// </summary>
        public static bool Has(Packet packet, int bytes)
        {
            return packet != null && bytes >= 0 && packet.UnreadLength() >= bytes;
        }

        public static int Int(Packet packet, int min, int max, string what)
        {
            Need(packet, 4, what);
            int value = packet.ReadInt();
            if (value < min || value > max)
            {
                throw new NetFormatException(what + " " + value + " is outside " + min + ".." + max);
            }
            return value;
        }

        public static float Float(Packet packet, float min, float max, string what)
        {
            Need(packet, 4, what);
            float value = packet.ReadFloat();
            // NaN fails both comparisons and would pass the range check, so it is tested
            // explicitly.
            if (float.IsNaN(value) || float.IsInfinity(value) || value < min || value > max)
            {
                throw new NetFormatException(what + " " + value + " is outside " + min + ".." + max);
            }
            return value;
        }

        public static bool Bool(Packet packet, string what)
        {
            Need(packet, 1, what);
            return packet.ReadBool();
        }

        /// <summary>Position on the world floor, NaN/infinite coordinates and clearly unreachable ones are rejected.</summary>
        public static Vector3 Position(Packet packet, string what)
        {
            return Vector(packet, WorldLimit, what);
        }

        /// <summary>
        /// The limit applies to each axis, a box rather than a sphere. (4000, 0, 4000) passes
        /// WorldLimit although its length is about 5657.
        /// </summary>
        public static Vector3 Vector(Packet packet, float limit, string what)
        {
            Need(packet, 12, what);
            var value = packet.ReadVector3();
            if (!Finite(value) || Mathf.Abs(value.x) > limit || Mathf.Abs(value.y) > limit || Mathf.Abs(value.z) > limit)
            {
                throw new NetFormatException(what + " " + value + " is not a valid vector");
            }
            return value;
        }

        /// <summary>Game convention: int length, then the text.</summary>
        public static string Text(Packet packet, int maxLength, string what)
        {
            Need(packet, 4, what);
            int length = packet.ReadInt();
            // The declared length is checked against the bytes that remain, so ReadString never
            // runs past the end of the message.
            if (length < 0 || length > maxLength || length > packet.UnreadLength())
            {
                throw new NetFormatException(what + " has an invalid length " + length);
            }
            packet.Reset(false); // step back, ReadString reads the length field itself
            return packet.ReadString();
        }

        /// <summary>
        /// T must be an int-backed enum. For other underlying types, Enum.IsDefined throws
        /// ArgumentException, which Dispatch counts as Failed rather than Rejected.
        /// </summary>
        public static T Enum<T>(Packet packet, string what) where T : struct
        {
            Need(packet, 4, what);
            int value = packet.ReadInt();
            if (!System.Enum.IsDefined(typeof(T), value))
            {
                throw new NetFormatException(what + " " + value + " is unknown");
            }
            return (T)(object)value;
        }

        public static bool Finite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z)
                && !float.IsInfinity(value.x) && !float.IsInfinity(value.y) && !float.IsInfinity(value.z);
        }

        private static void Need(Packet packet, int bytes, string what)
        {
            if (!Has(packet, bytes))
            {
                throw new NetFormatException(what + " is missing (message too short)");
            }
        }
    }
}
