using System;

namespace JaltaRia
{
    /// <summary>
    /// Converts values to and from the hub's little-endian byte order, whatever the byte order
    /// of this machine.
    /// </summary>
    public static class ByteConverter
    {
        public static byte[] SmartGetBytes(int value)
        {
            return Order(BitConverter.GetBytes(value));
        }

        public static byte[] SmartGetBytes(uint value)
        {
            return Order(BitConverter.GetBytes(value));
        }

        public static byte[] SmartGetBytes(ushort value)
        {
            return Order(BitConverter.GetBytes(value));
        }

        public static int SmartToInt32(byte[] buffer, int startIndex)
        {
            return BitConverter.ToInt32(Order(buffer, startIndex, 4), 0);
        }

        public static uint SmartToUInt32(byte[] buffer, int startIndex)
        {
            return BitConverter.ToUInt32(Order(buffer, startIndex, 4), 0);
        }

        public static ushort SmartToUInt16(byte[] buffer, int startIndex)
        {
            return BitConverter.ToUInt16(Order(buffer, startIndex, 2), 0);
        }

        /// <summary>
        /// The bytes in this machine's order from little-endian ones (and back).
        /// </summary>
        private static byte[] Order(byte[] bytes)
        {
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return bytes;
        }

        private static byte[] Order(byte[] buffer, int startIndex, int length)
        {
            byte[] bytes = new byte[length];
            Array.Copy(buffer, startIndex, bytes, 0, length);
            return Order(bytes);
        }
    }
}
