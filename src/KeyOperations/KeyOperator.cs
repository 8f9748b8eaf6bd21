/*
 * Wraps one HidTransport to find keys, read and write the key's counter, derive a fingerprint from
 * its UID, and close it. Each method returns 0 on success and a small nonzero code naming the step
 * that failed. WriteCounter and Close first require a protect level through the transport. After a
 * failed counter command the channel is set back to level 2, and a successful counter write moves
 * it to level 4.
 */
using System.Security.Cryptography;
using System.Text;
using KeyDevice;
using HidInterop;
using KeyCommands;
using System;
using KeyStatus;
namespace KeyOperations
{
    /// <summary>
    /// Counter, fingerprint and close commands over one HidTransport.
    /// </summary>
    internal class KeyOperator
    {
        private HidTransport device;

        // constructor
        public KeyOperator(HidTransport device)
        {
            this.device = device;
        }

        // find key
        public Int64 FindKeys(Int64 keyHandle, Int64 keyCount, out Int64[] keyHandles, ref Int64 retrieveKeyCount)
        {
            // The search uses the fixed AppId and DeviceId from KeyConstants, with keyCount passed
            // as UInt32.
            return device.GetDevice(KeyConstants.AppId,
                                    KeyConstants.DeviceId,
                                    (UInt32)keyCount,
                                    out keyHandles,
                                    ref retrieveKeyCount);
        }

        // read counter of key
        public Int64 ReadCounter(Int64 keyHandle, Byte[] buffer, ref Int32 counter)
        {
            Byte[] data = new Byte[4];

            if (0 != device.DeviceChannelDataTranslation(keyHandle, CommandCode.CMD_READ_COUNTER, 0, 0, buffer, data))
            {
                device.SetCommunicationProtectLevel(keyHandle, KeyMode.CMD_PROTECT_LEVEL2);

                return 1;
            }

            // BitConverter reads the four reply bytes in machine order, so on a little-endian host
            // 01 00 00 00 gives 1.
            counter = BitConverter.ToInt32(data, 0);

            return 0;
        }

        // write counter of key
        public Int64 WriteCounter(Int64 keyHandle, Int32 counter)
        {
            if (0 != device.RequireProtectLevel(keyHandle, KeyMode.CMD_PROTECT_LEVEL2))
                return 1;

            // The reverse of the read: on a little-endian host, 1 becomes 01 00 00 00.
            Byte[] writeBuffer = BitConverter.GetBytes(counter);

            if (0 != device.DeviceChannelDataTranslation(keyHandle, CommandCode.CMD_WRITE_COUNTER, 0, 0, writeBuffer, null))
            {
                device.SetCommunicationProtectLevel(keyHandle, KeyMode.CMD_PROTECT_LEVEL2);

                return 2;
            }

            // Level 4 is the level that Close requires.
            device.SetCommunicationProtectLevel(keyHandle, KeyMode.CMD_PROTECT_LEVEL4);

            return 0;
        }

        // ReadUidHash
        public Int64 ReadUidHash(Int64 keyHandle, ref String keyFingerPrint)
        {
            // The UID reply fills a HashSize buffer of 32 bytes, which is then hashed.
            Byte[] keyStruct = new Byte[KeyConstants.HashSize];
            Byte[] hashKeyStruct;

            if (0 != device.DeviceChannelDataTranslation(keyHandle, CommandCode.CMD_READ_UID, 0, 0, null, keyStruct))
            {
                return 1;
            }

            MD5 calculateMD5HashKeyStructSecret = MD5.Create();
            hashKeyStruct = calculateMD5HashKeyStructSecret.ComputeHash(keyStruct);
            calculateMD5HashKeyStructSecret.Dispose();

            StringBuilder sb = new StringBuilder();

            // MD5 always yields 16 bytes, and each one is written as two lowercase hex digits, so
            // the fingerprint is always 32 characters long.
            for (int i = 0; i < hashKeyStruct.Length; i++)
            {
                sb.Append(hashKeyStruct[i].ToString("x2"));
            }

            keyFingerPrint = sb.ToString();

            return 0;
        }

        // Close
        public Int64 Close(Int64 keyHandle)
        {
            // Closing runs at protect level 4, like the key data commands.
            if (0 != device.RequireProtectLevel(keyHandle, KeyMode.CMD_PROTECT_LEVEL4))
            {
                return 1;
            }

            if (0 != device.DeviceChannelDataTranslation(keyHandle, CommandCode.CMD_CLOSE, 0, 0, null, null))
            {
                return 2;
            }

            return 0;
        }
    }
}
