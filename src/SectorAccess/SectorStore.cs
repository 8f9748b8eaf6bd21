using HidInterop;
using KeyCommands;
using KeyStatus;
using System;
namespace SectorAccess
{
    /// <summary>
    /// File storage, page, memory and name commands over one HidTransport.
    /// </summary>
    internal class SectorStore
    {
        // transport
        private HidTransport device;

        // constructor
        public SectorStore(HidTransport device)
        {
            this.device = device;
        }

        // ReadFileStorage: file storage from address, as many bytes as data holds
        public Int64 ReadFileStorage(Int64 keyHandle, Int64 address, Byte[] data)
        {
            return Execute(keyHandle, CommandCode.CMD_READ_FILE_STORAGE, (Byte)(address >> 8), (Byte)address, null, data);
        }

        // WriteFileStorage: data to file storage at address
        public Int64 WriteFileStorage(Int64 keyHandle, Int64 address, Byte[] data)
        {
            return Execute(keyHandle, CommandCode.CMD_WRITE_FILE_STORAGE, (Byte)(address >> 8), (Byte)address, data, null);
        }

        // ReadPage: read the page numbered p1
        public Int64 ReadPage(Int64 keyHandle, Byte p1, Byte p2, Byte[] data)
        {
            return Execute(keyHandle, CommandCode.CMD_READ_PAGE, p1, p2, null, data);
        }

        // WritePage: write the page numbered p1
        public Int64 WritePage(Int64 keyHandle, Byte p1, Byte p2, Byte[] data)
        {
            return Execute(keyHandle, CommandCode.CMD_WRITE_PAGE, p1, p2, data, null);
        }

        // ReadMemory: fills record from the key's memory
        public Int64 ReadMemory(Int64 keyHandle, Byte[] record)
        {
            return Execute(keyHandle, CommandCode.CMD_READ_MEMORY, 0, 0, null, record);
        }

        // WriteMemory: sends record to the key's memory
        public Int64 WriteMemory(Int64 keyHandle, Byte[] record)
        {
            return Execute(keyHandle, CommandCode.CMD_WRITE_MEMORY, 0, 0, record, null);
        }

        // ReadName: fills name with the key's name, at any protect level
        public Int64 ReadName(Int64 keyHandle, Byte[] name)
        {
            if (0 != device.DeviceChannelDataTranslation(keyHandle, CommandCode.CMD_READ_NAME, 0, 0, null, name))
                return 1;

            return 0;
        }

        // Asks for protect level 4, then sends the command. Returns 1 if that step fails, 2
        // if the command fails, and 0 otherwise.
        private Int64 Execute(Int64 keyHandle, CommandCode command, Byte p1, Byte p2, Byte[] input, Byte[] output)
        {
            if (0 != device.RequireProtectLevel(keyHandle, KeyMode.CMD_PROTECT_LEVEL4))
                return 1;

            if (0 != device.DeviceChannelDataTranslation(keyHandle, command, p1, p2, input, output))
                return 2;

            return 0;
        }
    }
}
