using System;
using ByteConversion;
namespace FrameCodec
{
    // frame received from key: payload followed by two trailer bytes
    internal class CommandFrame
    {
        private Byte trailerHigh;
        private Byte trailerLow;
        private Int16 payloadLength;
        private Byte[] payload;

        public Byte TrailerHigh
        {
            get { return trailerHigh; }
            set { trailerHigh = value; }
        }

        public Byte TrailerLow
        {
            get { return trailerLow; }
            set { trailerLow = value; }
        }

        public Int16 PayloadLength
        {
            get { return payloadLength; }
            set { payloadLength = value; }
        }

        public Byte[] Payload
        {
            get { return payload; }
            set { payload = value; }
        }

        // split received data into payload and trailer
        internal Int64 ExtractPayload(Byte[] buffer, Int32 offset, Int32 length)
        {
            Int64 bufferLength = buffer.Length;
            // length counts the payload and the trailer, so it is at least 2 and must end within
            // buffer.
            if (bufferLength < 2 || length < 2 || offset + length > bufferLength)
            {
                return 1;
            }

            TrailerHigh = buffer[offset + length - 2];
            TrailerLow = buffer[offset + length - 1];
            // For example, length 10 gives an 8-byte payload, with the trailer at offset + 8 and
            // offset + 9.
            PayloadLength = (Int16)(length - 2);

            // When length is 2, Payload keeps whatever value it held before.
            if (PayloadLength > 0)
            {
                Payload = new Byte[PayloadLength];
                ByteConverter.CopyBlock(Payload, 0, buffer, offset, PayloadLength);
            }

            return 0;
        }
    }
}
