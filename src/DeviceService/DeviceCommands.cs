/*
 * Exposes a static API over one shared HidTransport. Key discovery, authentication and counter
 * calls go through KeyOperator, storage reads and writes through SectorStore, and device-side
 * encryption through KeyCommandSender. The single-step wrappers turn any nonzero helper result
 * into 1 and return 0 otherwise. FindKeys, ReadUid and GetLastError pass the helper's value
 * through unchanged. Handles returned by FindKeys are what every other call takes, and Close
 * releases them.
 */
using HidInterop;
using System;
using System.Text;
using System.Security.Cryptography;

namespace DeviceService
{
    class DeviceCommands
    {
        /// <summary>
        /// Static field initializers run in textual order, so transport exists before the three
        /// helpers below are built with it.
        /// </summary>
        static HidTransport transport = new HidTransport();
        static KeyOperations.KeyOperator keyOperator = new KeyOperations.KeyOperator(transport);
        static SectorAccess.SectorStore sectorStore = new SectorAccess.SectorStore(transport);
        static KeyCommands.KeyCommandSender keyCommands = new KeyCommands.KeyCommandSender(transport);

        public static Int64 GetLastError()
        {
            // Returns whatever ErrorStore.GetFirstError reports; none of the methods here records
            // errors itself.
            return ErrorLog.ErrorStore.GetFirstError();
        }


        public static Int64 FindKeys(UInt32 vendorCode, UInt32 productCode, out Int64[] handles, ref Int64 count)
        {
            return keyOperator.FindKeys(vendorCode, productCode, out handles, ref count);
        }


        public static Int64 ReadUid(Int64 handle, ref String name)
        {
            return keyOperator.ReadUidHash(handle, ref name);
        }


        /// <summary>
        /// Builds a 64-byte block whose first 16 bytes are part1 to part4 in BitConverter's machine
        /// byte order, with the other 48 bytes left zero. It hashes all 64 bytes with MD5 and hands
        /// the 16-byte digest to ReadCounter, which fills counter. For example, on a little-endian
        /// machine part1 = 1 puts 01 00 00 00 at offsets 0 to 3.
        /// </summary>
        public static Int64 AuthenticateWithMd5(Int64 handle, Int32 part1, Int32 part2, Int32 part3, Int32 part4, ref Int32 counter)
        {
            byte[] buffer = new byte[64];
            Int64 offset = 0;

            Array.Copy(BitConverter.GetBytes(part1), 0, buffer, offset, 4);
            offset += 4;
            Array.Copy(BitConverter.GetBytes(part2), 0, buffer, offset, 4);
            offset += 4;
            Array.Copy(BitConverter.GetBytes(part3), 0, buffer, offset, 4);
            offset += 4;
            Array.Copy(BitConverter.GetBytes(part4), 0, buffer, offset, 4);
            offset += 4;

            MD5 md5 = MD5CryptoServiceProvider.Create();
            byte[] hash = md5.ComputeHash(buffer);
            if (0 != keyOperator.ReadCounter(handle, hash, ref counter))
                return 1;


            return 0;
        }


        public static Int64 Verify(Int64 handle, Int32 value)
        {
            if (0 != keyOperator.WriteCounter(handle, value))
                return 1;

            return 0;
        }


        public static Int64 ReadBlock(Int64 handle, Int64 address, byte[] data)
        {
            if (0 != sectorStore.ReadFileStorage(handle, address, data))
                return 1;

            return 0;
        }


        public static Int64 WriteBlock(Int64 handle, Int64 address, byte[] data)
        {
            if (0 != sectorStore.WriteFileStorage(handle, address, data))
                return 1;
            return 0;
        }


        public static Int64 ReadPage(Int64 handle, byte pageNumber, byte[] data)
        {
            if (0 != sectorStore.ReadPage(handle, pageNumber, 0, data))
                return 1;

            return 0;
        }


        public static Int64 WritePage(Int64 handle, byte pageNumber, byte[] data)
        {
            if (0 != sectorStore.WritePage(handle, pageNumber, 0, data))
                return 1;

            return 0;
        }


        public static Int64 ReadMemory(Int64 handle, byte[] record)
        {
            if (0 != sectorStore.ReadMemory(handle, record))
                return 1;

            return 0;
        }


        public static Int64 WriteMemory(Int64 handle, byte[] record)
        {
            if (0 != sectorStore.WriteMemory(handle, record))
                return 1;

            return 0;
        }


        /// <summary>
        /// Reads 16 raw bytes and stops at the first zero byte, turning each byte into the char
        /// with the same code. So 0x41 0x42 0x00 gives "AB", and 16 nonzero bytes give a
        /// 16-character name. name is left unchanged when the read fails.
        /// </summary>
        public static Int64 ReadDeviceName(Int64 handle, ref String name)
        {
            byte[] nameBuffer = new byte[16];

            if (0 != sectorStore.ReadName(handle, nameBuffer))
                return 1;

            StringBuilder nameBuilder = new StringBuilder();

            for (int i = 0; i < nameBuffer.Length; i++)
            {
                if (nameBuffer[i] == 0x00)
                    break;

                nameBuilder.Append(Convert.ToChar(nameBuffer[i]));
            }

            name = nameBuilder.ToString();


            return 0;
        }


        /// <summary>
        /// Returns 1 when data's length is not a multiple of SmallBlockSize, 2 when the IV cannot
        /// be sent, 3 when a full chunk fails, and 4 when the tail fails. data is encrypted in
        /// place, so chunks finished before a failure stay encrypted.
        /// </summary>
        public static Int64 TriDesCbcEncrypt(Int64 handle, byte[] iv, byte[] data)
        {
            Int64 blockCount, remainder, blockIndex;
            byte[] block;

            if (data.Length % KeyDevice.KeyConstants.SmallBlockSize != 0)
                return 1;


            // Data goes to the device in 512-byte chunks plus one shorter tail. For example, 1040
            // bytes gives blockCount 2 and remainder 16: two 512-byte calls, then one 16-byte
            // call. Zero-length data passes the check, still sends the IV, and encrypts nothing.
            blockCount = data.Length / 512;
            remainder = data.Length % 512;
            // The IV is sent once, before the first chunk, and not again for each chunk.
            if (0 != keyCommands.WriteIv(handle, iv))
                return 2;
            // One buffer is reused for every full chunk; each result is copied back before the
            // next chunk overwrites it.
            block = new byte[512];

            for (blockIndex = 0; blockIndex < blockCount; blockIndex++)
            {
                Array.Copy(data, blockIndex * 512, block, 0, block.Length);

                if (0 != keyCommands.Encrypt(handle, block))
                    return 3;

                Array.Copy(block, 0, data, blockIndex * 512, 512);
            }

            if (remainder > 0)
            {
                // After the loop blockIndex equals blockCount, so the tail starts right after the
                // last full chunk.
                byte[] tail = new byte[remainder];

                Array.Copy(data, blockIndex * 512, tail, 0, remainder);

                if (0 != keyCommands.Encrypt(handle, tail))
                    return 4;

                Array.Copy(tail, 0, data, blockIndex * 512, remainder);
            }

            return 0;
        }


        /// <summary>
        /// Mirrors TriDesCbcEncrypt but calls Decrypt on each chunk, with the same size check,
        /// chunking, IV timing and return codes. data is likewise overwritten in place as chunks
        /// succeed.
        /// </summary>
        public static Int64 TriDesCbcDecrypt(Int64 handle, byte[] iv, byte[] data)
        {
            Int64 blockCount, remainder, blockIndex;
            byte[] block;

            if (data.Length % KeyDevice.KeyConstants.SmallBlockSize != 0)
                return 1;


            blockCount = data.Length / 512;
            remainder = data.Length % 512;
            if (0 != keyCommands.WriteIv(handle, iv))
                return 2;
            block = new byte[512];

            for (blockIndex = 0; blockIndex < blockCount; blockIndex++)
            {
                Array.Copy(data, blockIndex * 512, block, 0, block.Length);

                if (0 != keyCommands.Decrypt(handle, block))
                    return 3;

                Array.Copy(block, 0, data, blockIndex * 512, 512);
            }

            if (remainder > 0)
            {
                byte[] tail = new byte[remainder];

                Array.Copy(data, blockIndex * 512, tail, 0, remainder);

                if (0 != keyCommands.Decrypt(handle, tail))
                    return 4;

                Array.Copy(tail, 0, data, blockIndex * 512, remainder);
            }

            return 0;
        }


        /// <summary>
        /// Frees a handle obtained from FindKeys through KeyOperator; any nonzero result becomes 1.
        /// </summary>
        public static Int64 Close(Int64 handle)
        {
            if (0 != keyOperator.Close(handle))
                return 1;

            return 0;
        }




    }
}
