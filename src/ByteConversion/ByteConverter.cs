/*
 * Static helpers that encode a string with the platform default encoding, split an Int16 into its
 * two bytes and join them again, and copy between byte arrays.
 */
using System;
using System.Text;
namespace ByteConversion
{
    internal static class ByteConverter
    {
        public static Byte[] StringToBytes(String value)
        {
            return Encoding.Default.GetBytes(value);
        }

        public static Byte HighByte(Int16 value)
        {
            Byte[] bytes = BitConverter.GetBytes(value);
            // BitConverter uses machine byte order, so index 1 is the high byte only on
            // little-endian hosts.
            return bytes[1];
        }

        public static Byte LowByte(Int16 value)
        {
            Byte[] bytes = BitConverter.GetBytes(value);
            return bytes[0];
        }

        public static Int16 MakeShort(Byte low, Byte high)
        {
            // Example: high 0x12 and low 0x34 give 0x1234; high 255 and low 255 give 65535, which
            // wraps to -1.
            return (Int16)(high * 256 + low);
        }

        public static void CopyBytes(Byte[] destination, Byte[] source)
        {
            Array.Copy(source, destination, source.Length);
        }

        public static void CopyBlock(Byte[] destination, Int64 destinationIndex, Byte[] source, Int64 sourceIndex, Int64 length)
        {
            Array.Copy(source, sourceIndex, destination, destinationIndex, length);
        }
    }
}
