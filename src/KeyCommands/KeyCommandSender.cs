using HidInterop;
using KeyStatus;
using System;
namespace KeyCommands
{
    // sends key data commands to the device
    internal class KeyCommandSender
    {
        // transport
        private HidTransport device;

        // constructor
        public KeyCommandSender(HidTransport device)
        {
            // Every command below first requires protect level 4. Each returns 1 if that step
            // fails, 2 if the command fails, and 0 otherwise.
            this.device = device;
        }

        // WriteIv
        public Int64 WriteIv(Int64 keyHandle, Byte[] iv)
        {
            if (0 != device.RequireProtectLevel(keyHandle, KeyMode.CMD_PROTECT_LEVEL4))
            {
                return 1;
            }

            // No reply buffer, since the write only sends iv.
            if (0 != device.DeviceChannelDataTranslation(keyHandle, CommandCode.CMD_WRITE_IV, 0, 0, iv, null))
            {
                return 2;
            }

            return 0;
        }

        public Int64 Encrypt(Int64 keyHandle, Byte[] data)
        {
            if (0 != device.RequireProtectLevel(keyHandle, KeyMode.CMD_PROTECT_LEVEL4))
            {
                return 1;
            }

            // The same array serves as input and output, so the reply overwrites data.
            if (0 != device.DeviceChannelDataTranslation(keyHandle, CommandCode.CMD_ENCRYPT, 0, 0, data, data))
            {
                return 2;
            }

            return 0;
        }

        public Int64 Decrypt(Int64 keyHandle, Byte[] data)
        {
            if (0 != device.RequireProtectLevel(keyHandle, KeyMode.CMD_PROTECT_LEVEL4))
            {
                return 1;
            }

            // data is overwritten by the reply, as in Encrypt.
            if (0 != device.DeviceChannelDataTranslation(keyHandle, CommandCode.CMD_DECRYPT, 0, 0, data, data))
            {
                return 2;
            }

            return 0;
        }
    }
}
