using System;
namespace KeyDevice
{
    // constants defined by the key device
    class KeyConstants
    {
        // resource control
        public const String MutexName = "Global\\cf95b67d-8de0-4296-aba1-d1183c304098";

        // ids
        public const Int32 AppId = 2341;
        public const Int32 DeviceId = 43041;

        // some constants
        public const Int32 SmallBlockSize = 8;
        public const Int32 SessionKeySize = 8;
        public const Int32 KeySize = 16;
        public const Int32 HashSize = 32;
        /// <summary>
        /// 512 bytes, which is two 256-byte pages.
        /// </summary>
        public const Int32 FileStorageSize = 512;
    }
}
