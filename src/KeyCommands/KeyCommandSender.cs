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
            // Every command below first raises the protect level to 4. Each returns 1 if that step
            // fails, 2 if the command fails, and 0 otherwise.
            this.device = device;
        }

        // WriteKeyData
        public Int64 WriteKeyData(Int64 keyHandle, Byte[] keyValue)
        {
            Int64 ReturnValue = 0;
            if (0 != device.SetPrePassword(keyHandle, KeyMode.CMD_PROTECT_LEVEL4))
            {
                return 1;
            }

            // No reply buffer, since the write only sends keyValue.
            ReturnValue = device.DeviceChannelDataTranslation(keyHandle, CommandCode.CMD_WRITE_KEY_DATA, 0, 0, keyValue, null);
            if (ReturnValue != 0)
            {
                return 2;
            }

            return ReturnValue;
        }

        public Int64 ReadKeyData(Int64 keyHandle, Byte[] keyValue)
        {
            Int64 ReturnValue = 0;
            if (0 != device.SetPrePassword(keyHandle, KeyMode.CMD_PROTECT_LEVEL4))
            {
                return 1;
            }

            // The same array serves as input and output, so the reply overwrites keyValue.
            ReturnValue = device.DeviceChannelDataTranslation(keyHandle, CommandCode.CMD_READ_KEY_DATA, 0, 0, keyValue, keyValue);
            if (ReturnValue != 0)
            {
                return 2;
            }

            return ReturnValue;
        }

        public Int64 EraseKeyData(Int64 keyHandle, Byte[] keyValue)
        {
            Int64 ReturnValue = 0;
            if (0 != device.SetPrePassword(keyHandle, KeyMode.CMD_PROTECT_LEVEL4))
            {
                return 1;
            }

            // keyValue is overwritten by the reply, as in ReadKeyData.
            ReturnValue = device.DeviceChannelDataTranslation(keyHandle, CommandCode.CMD_ERASE_KEY_DATA, 0, 0, keyValue, keyValue);
            if (ReturnValue != 0)
            {
                return 2;
            }

            return ReturnValue;
        }
    }
}
