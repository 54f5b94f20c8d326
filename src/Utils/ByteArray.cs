/*
 * Big-endian byte helpers. ReadUInt64 and WriteUInt64 move the low bytes of a 64-bit value into
 * and out of a buffer, and Slice and Concat copy data into new arrays.
 */
using System;
using System.Linq;
using System.Text;

namespace Firebase.Cloud.Messaging.Utils
{
    internal static class ByteArray
    {
        /// <summary>
        /// Right-aligns length bytes in an 8-byte buffer, reverses it on little-endian hosts and
        /// then converts. Example: bytes 01 02 with length 2 give 0x0102, which is 258. Length must
        /// be from 0 to 8, because Buffer.BlockCopy throws on a negative offset or a range that
        /// overruns.
        /// </summary>
        public static ulong ReadUInt64(byte[] bytes, int startIndex, int length)
        {
            byte[] tempBytes = new byte[8];
            Buffer.BlockCopy(bytes, startIndex, tempBytes, 8 - length, length);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(tempBytes);
            return BitConverter.ToUInt64(tempBytes, 0);
        }

        /// <summary>
        /// Writes the low length bytes of value big-endian, the form that ReadUInt64 reads.
        /// </summary>
        public static void WriteUInt64(byte[] source, ulong value, int startIndex, int length)
        {
            byte[] tempBytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(tempBytes);
            // Copying from offset 8 - length drops the high bytes, so a value wider than length is
            // cut short. Example: 0x0102 with length 1 writes only 02.
            Buffer.BlockCopy(tempBytes, 8 - length, source, startIndex, length);
        }

        /// <summary>
        /// endIndex is exclusive: Slice(a, 2, 5) returns a[2], a[3] and a[4]. An endIndex below
        /// startIndex gives a negative length, and allocating the array throws.
        /// </summary>
        public static byte[] Slice(byte[] source, int startIndex, int endIndex)
        {
            int length = endIndex - startIndex;
            byte[] dest = new byte[length];
            Buffer.BlockCopy(source, startIndex, dest, 0, length);
            return dest;
        }

        /// <summary>
        /// Copies first and then second into one new array of their combined length; a null
        /// argument throws when its Length is read.
        /// </summary>
        public static byte[] Concat(byte[] first, byte[] second)
        {
            byte[] tempBytes = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, tempBytes, 0, first.Length);
            Buffer.BlockCopy(second, 0, tempBytes, first.Length, second.Length);
            return tempBytes;
        }
    }
}
