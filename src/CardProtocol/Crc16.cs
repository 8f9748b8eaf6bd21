using System;

namespace CardProtocol
{
    // CRC-16/CCITT-FALSE: polynomial 0x1021, initial value 0xFFFF, no reflection
    class Crc16
    {
        // checksum of the first length bytes of data
        internal UInt16 Calculate(byte[] data, Int64 length)
        {
            UInt16 crc = 0xFFFF;

            for (Int64 index = 0; index < length; index++)
            {
                crc ^= (UInt16)(data[index] << 8);

                for (Int32 bit = 0; bit < 8; bit++)
                {
                    if ((crc & 0x8000) != 0)
                        crc = (UInt16)((crc << 1) ^ 0x1021);
                    else
                        crc = (UInt16)(crc << 1);
                }
            }

            return crc;
        }
    }
}
