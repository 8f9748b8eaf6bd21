/*
 * Unpacks a 530-byte encrypted reply into four header bytes, a payload held in a shared
 * FrameCodec.CommandFrame, and a two-byte response buffer. UnwrapReply drives the flow: it checks
 * the length, decrypts the array in place through DesCrypto.DesCipher, reads the header, and hands
 * the payload to the frame. IsStatusOk, GetStatusWord and WriteData then work on that same frame
 * object.
 */
using System;

namespace CardProtocol
{
    class ApduChannel
    {
        /// <summary>
        /// Shared by UnwrapReply, IsStatusOk, GetStatusWord and WriteData, so each call sees the
        /// state left in it by earlier calls on this channel.
        /// </summary>
        FrameCodec.CommandFrame frame = new FrameCodec.CommandFrame();

        /// <summary>
        /// Receives bytes 526 and 527 of a successfully unwrapped reply; GetResponseBuffer hands
        /// out this same array.
        /// </summary>
        byte[] responseBytes = new byte[2];
        byte[] checksum = new byte[2];
        byte classByte;
        byte instructionByte;
        byte p1Byte;
        byte p2Byte;


        // AccessProperties

        public byte GetClassByte()
        {
            return classByte;
        }

        public void SetClassByte(byte value)
        {
            classByte = value;
        }

        public byte GetInstructionByte()
        {
            return instructionByte;
        }

        public void SetInstructionByte(byte value)
        {
            instructionByte = value;
        }

        public byte GetP1Byte()
        {
            return p1Byte;
        }

        public void SetP1Byte(byte value)
        {
            p1Byte = value;
        }

        public byte GetP2Byte()
        {
            return p2Byte;
        }

        public void SetP2Byte(byte value)
        {
            p2Byte = value;
        }

        public byte[] GetResponseBuffer()
        {
            return responseBytes;
        }



        /// <summary>
        /// Returns 0 on success, 1 when data is not exactly 530 bytes long, 2 when decryption
        /// fails, and 3 when the frame rejects the payload. data is decrypted in place, so the
        /// caller's array already holds plaintext when a later step fails.
        /// </summary>
        internal Int64 UnwrapReply(byte[] data, byte[] key)
        {
            Int64 length;
            Int32 index = 0;
            Int16 payloadLength = 0;

            length = data.Length;

            if (length != 530)
                return 1;

            if (0 != DecryptCommand(data, key))
                return 2;

            Int16 crc;
            Crc16 crcCalculator = new Crc16();
            crc = (Int16)crcCalculator.Calculate(data, length - 2);

            checksum[0] = ByteConversion.ByteConverter.HighByte(crc);
            checksum[1] = ByteConversion.ByteConverter.LowByte(crc);

            // DecryptCbc starts at offset 2, so the class and instruction bytes are taken from
            // bytes 0 and 1 as received, while P1 and P2 come from decrypted bytes 2 and 3.
            SetClassByte(data[index++]);
            SetInstructionByte(data[index++]);
            SetP1Byte(data[index++]);
            SetP2Byte(data[index++]);

            // P1 and P2 together give the payload length that ExtractPayload reads, starting at
            // offset 4 right after the header.
            payloadLength = ByteConversion.ByteConverter.MakeShort(GetP2Byte(), GetP1Byte());

            if (0 != frame.ExtractPayload(data, index, payloadLength))
                return 3;

            // The response buffer takes fixed offsets: the two bytes just before the last two of
            // the 530-byte reply.
            GetResponseBuffer()[0] = data[526];
            GetResponseBuffer()[1] = data[527];

            return 0;
        }

        internal bool IsStatusOk()
        {
            // 0x90 0x00 counts as success, and so does any trailer whose high byte is 0x61,
            // whatever the low byte is (for example 0x61 0x10).
            if (frame.TrailerHigh == 0x90 && frame.TrailerLow == 0x00)
                return true;

            if (frame.TrailerHigh == 0x61)
                return true;

            return false;
        }

        internal Int16 GetStatusWord()
        {
            return ByteConversion.ByteConverter.MakeShort(frame.TrailerLow, frame.TrailerHigh);
        }

        internal Int64 WriteData(byte[] data)
        {
            // Returns 1 for data longer than the frame's PayloadLength. Otherwise data is copied
            // to the front of Payload.
            if (data.Length > frame.PayloadLength)
                return 1;

            ByteConversion.ByteConverter.CopyBlock(data, 0, frame.Payload, 0, data.Length);

            return 0;
        }

        private Int64 DecryptCommand(byte[] data, byte[] key)
        {
            // The IV length follows KeyConstants.SmallBlockSize, and a new array is made on each
            // call, so no IV state carries over from one reply to the next.
            byte[] iv = new byte[KeyDevice.KeyConstants.SmallBlockSize];

            if (0 != DesCrypto.DesCipher.DecryptCbc(data, key, iv))
                return 1;

            return 0;
        }
    }
}
