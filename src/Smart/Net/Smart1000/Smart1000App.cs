using DeviceService;
using ErrorLog;
using System;
namespace Smart.Net.Smart1000
{
    /// <summary>
    /// Static entry points for the key. Every method returns an Int64 status, where 0 means
    /// success. Methods that stage data use the two size constants below.
    /// </summary>
    public class Smart1000App
    {
        /// <summary>
        /// Size in bytes of the key's general memory area. ReadMemory and WriteMemory always move
        /// exactly this many bytes to or from the device.
        /// </summary>
        private const int cMEMORY_SIZE = 16;
        /// <summary>
        /// Size in bytes of one file storage page. ReadPage and WritePage always move exactly this
        /// many bytes.
        /// </summary>
        private const int cFILE_STORAGE_PAGE_SIZE = 256;

        // Global
        //
        // Get last error which occurred when calling Smart1000 api
        //
        // Input:   None
        // Output:  None
        // Return:  Error code
        //
        public static Int64 Smart1000GetLastError()
        {
            // Passes the DeviceCommands result straight through. ErrorStore is not consulted here.
            return DeviceCommands.GetLastError();
        }

        // Global
        //
        // Find keys with specified app ID to get the key count and all key's handles
        //
        // Input:   AppID, your app's ID
        //          keyNumber,
        // Output:  keyHandles, found keys' handles
        //          keyNumber, indicate how many keys are found
        //
        // Return:  Error code
        //
        public static Int64 Smart1000Find(UInt32 appID, out Int64[] keyHandles, ref Int64 keyNumber)
        {
            // The fixed first argument is passed along with appID. keyNumber is by ref, so it
            // carries a value in and the found count back out.
            return DeviceCommands.FindKeys(1830u, appID, out keyHandles, ref keyNumber);
        }

        // Global
        //
        // Generate a unique code for a key
        //
        // Input:   keyHandle, has been opened key's handle
        // Output:  szUID, key's unique code
        // Return:  Error code 
        //
        public static Int64 Smart1000GetUID(Int64 keyHandle, ref String szUID)
        {
            return DeviceCommands.ReadUid(keyHandle, ref szUID);
        }

        // Global
        //
        // Open key
        //
        // Input:   keyHandle, have been found key's handle
        //          password1,   
        //          password2,   
        //          password3,   
        //          password4,   
        // Output:  requestFromKey, when open successfully, this value contain number which need to 
        // return to key by calling Smart1000Verify
        // Return:  Error code 
        public static Int64 Smart1000Open(Int64 keyHandle, Int32 password1, Int32 password2, Int32 password3, Int32 password4, ref Int32 requestFromKey)
        {
            return DeviceCommands.AuthenticateWithMd5(keyHandle, password1, password2, password3, password4, ref requestFromKey);
        }

        /// <summary>
        /// Must follow a successful Smart1000Open. response is the caller's answer to the
        /// requestFromKey value that Open returned.
        /// </summary>
        public static Int64 Smart1000Verify(Int64 keyHandle, Int32 response)
        {
            return DeviceCommands.Verify(keyHandle, response);
        }

        // Global
        //
        // Read data from key internal storage
        //
        // Input:   keyHandle, have been found key's handle
        //          startAddr, start address in the internal storage.
        //          pBuffer, used to get data 
        // Output:  pBuffer, data read from key
        // Return:  Error code
        //         
        public static Int64 Smart1000ReadFileStorage(Int64 keyHandle, Int64 startAddr, Byte[] pBuffer)
        {
            return DeviceCommands.ReadBlock(keyHandle, startAddr, pBuffer);
        }

        // Global
        //
        // Write data to key internal storage
        //
        // Input:   keyHandle, have been found key's handle
        //          startAddr, start address in the internal storage.
        //          pBuffer, data need to write to key 
        // Return:  Error code
        //          
        public static Int64 Smart1000WriteFileStorage(Int64 keyHandle, Int64 startAddr, Byte[] pBuffer)
        {
            return DeviceCommands.WriteBlock(keyHandle, startAddr, pBuffer);
        }

        // Global
        //
        // Read data from one file storage page
        //
        // Input:   keyHandle, have been found key's handle
        //          pageNumber, page to read
        //          pBuffer, buffer for reading, its size must not exceed 256 bytes. 
        // Output:  pBuffer, each array element section 8 bits
        // Return:   Error code
        //         
        public static Int64 Smart1000ReadPage(Int64 keyHandle, Int64 pageNumber, Byte[] pBuffer)
        {
            // Always a full page, so the device read is 256 bytes even when pBuffer is shorter.
            Byte[] tempBuffer = new Byte[cFILE_STORAGE_PAGE_SIZE];

            // The check comes before any device call, so an oversized buffer causes no I/O. A null
            // pBuffer throws here.
            if (pBuffer.Length > cFILE_STORAGE_PAGE_SIZE)
            {
                ErrorStore.Record(ErrorCode.ERROR_PARAMETER);
                return 1;
            }

            // Only the low 8 bits of pageNumber reach the device. For example, 257 addresses page
            // 1.
            // A device failure returns 2 without adding anything to ErrorStore.
            if (0 != DeviceCommands.ReadPage(keyHandle, (Byte)pageNumber, tempBuffer))
            {
                return 2;
            }

            // Only the first pBuffer.Length bytes are returned. An empty buffer still costs a full
            // device read.
            Array.Copy(tempBuffer, pBuffer, pBuffer.Length);

            return 0;
        }

        // Global
        //
        // Write data to one file storage page
        //
        // Input:   keyHandle, have been found key's handle
        //          pageNumber, page to write
        //          pBuffer, buffer for writing.  Each array element section 8 bits;
        //          its size must not exceed 256 bytes
        // Return:  Error code 

        public static Int64 Smart1000WritePage(Int64 keyHandle, Int64 pageNumber, Byte[] pBuffer)
        {
            // Zero-filled, so a short pBuffer pads the page. Writing 10 bytes sets the other 246
            // bytes of the page to 0.
            Byte[] tempBuffer = new Byte[cFILE_STORAGE_PAGE_SIZE];

            if (pBuffer.Length > cFILE_STORAGE_PAGE_SIZE)
            {
                ErrorStore.Record(ErrorCode.ERROR_PARAMETER);

                return 1;
            }

            Array.Copy(pBuffer, tempBuffer, pBuffer.Length);

            // The same 8-bit truncation of pageNumber as in ReadPage applies.
            return DeviceCommands.WritePage(keyHandle, (Byte)pageNumber, tempBuffer);
        }

        // Global
        //
        // Read data from key available memory
        //
        // Input:   keyHandle, have been found key's handle
        //          pBuffer, used to get data, its size must not exceed 16
        // Output:  pBuffer, data read from key
        // Return:  Error code
        //

        public static Int64 Smart1000ReadMemory(Int64 keyHandle, Byte[] pBuffer)
        {
            Byte[] tempBuffer = new Byte[cMEMORY_SIZE];

            // Unlike the page methods, the device is read before the length is checked. An
            // oversized pBuffer therefore still triggers a read, then returns 2.
            if (0 != DeviceCommands.ReadMemory(keyHandle, tempBuffer))
            {
                return 1;
            }

            if (pBuffer.Length > tempBuffer.Length)
            {
                ErrorStore.Record(ErrorCode.ERROR_PARAMETER);

                return 2;
            }

            Array.Copy(tempBuffer, pBuffer, pBuffer.Length);

            return 0;
        }

        // Global
        //
        // write data to key available memory
        //
        // Input:   keyHandle, have been foud key's handle
        //          pBuffer, data need to write, its size must not exceed 16
        // Return:   Error code 

        public static Int64 Smart1000WriteMemory(Int64 keyHandle, Byte[] pBuffer)
        {
            // Zero-filled, so a short pBuffer clears the rest of the 16-byte area on write.
            Byte[] tempBuffer = new Byte[cMEMORY_SIZE];

            if (pBuffer.Length > cMEMORY_SIZE)
            {
                ErrorStore.Record(ErrorCode.ERROR_PARAMETER);

                return 1;
            }

            Array.Copy(pBuffer, tempBuffer, pBuffer.Length);

            return DeviceCommands.WriteMemory(keyHandle, tempBuffer);
        }

        // global
        //
        // Close key.   After finishing some operation with key (open, read, write) which
        // you need to explicitly call this function
        //
        // Input:   keyHandle, have been know key's handle
        // Output:  None
        // Return:  Error code
        //          
        public static Int64 Smart1000Close(Int64 keyHandle)
        {
            // Call after the open, read and write steps are finished.
            return DeviceCommands.Close(keyHandle);
        }

        // global
        //
        // Get the name of key
        //
        // Input:   keyHandle, have been know key's handle
        // Output:  keyName, key's name
        // Return:  Error code
        //          
        public static Int64 Smart1000GetKeyName(Int64 keyHandle, ref String keyName)
        {
            return DeviceCommands.ReadDeviceName(keyHandle, ref keyName);
        }

        // Global
        //
        // TRIDES cbc encrypt
        //
        // Input:   keyHandle, have been opened key
        //          iv, input vector
        //          pDataBuffer, input data and output data
        // Output:  pDataBuffer, data has been encryptedInCBCMode
        // Return:  Error code
        //

        public static Int64 Smart1000TriDESCBCEncrypt(Int64 keyHandle, Byte[] iv, Byte[] pDataBuffer)
        {
            // pDataBuffer is both input and output, so the caller's array receives the result.
            return DeviceCommands.TriDesCbcEncrypt(keyHandle, iv, pDataBuffer);
        }

        // Global
        //
        // TRIDES cbc decrypt
        //
        // Input:   keyHandle, have been opened key
        //          iv, input vector
        //          pDataBuffer, input data and output data
        // Output:  pDataBuffer, data has been decryptedInCBCMode
        // Return:  Error code
        //
        public static Int64 Smart1000TriDESCBCDecrypt(Int64 keyHandle, Byte[] iv, Byte[] pDataBuffer)
        {
            // As with encryption, pDataBuffer is overwritten with the result.
            return DeviceCommands.TriDesCbcDecrypt(keyHandle, iv, pDataBuffer);
        }
    }
}
