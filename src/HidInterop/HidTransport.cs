using ByteConversion;
using CardProtocol;
using DesCrypto;
using ErrorLog;
using InstanceLock;
using KeyCommands;
using KeyDevice;
using KeyStatus;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
namespace HidInterop
{
    /// <summary>
    /// Finds the keys among the HID devices and exchanges command frames with them through
    /// feature reports. Every method returns an Int64 status, where 0 means success.
    /// </summary>
    internal class HidTransport
    {
        // A frame is CLA, INS, the length of payload and trailer (high byte first), the payload,
        // two trailer bytes, zero fill, and the Crc16 of bytes 0-527 at 528 (high byte first).
        // Bytes 2-529 travel DES-CBC encrypted under the session key with a zero IV.
        private const Int32 FrameSize = 530;
        private const Int32 CrcOffset = 528;
        private const Int32 MaxPayloadSize = CrcOffset - 6;

        // A feature report is the report ID, 0, followed by the frame.
        private const Int32 ReportSize = FrameSize + 1;

        // session key of the frame layer, which the key holds too
        private static readonly Byte[] sessionKey = new Byte[KeyConstants.SessionKeySize] { 0x3B, 0x5D, 0x71, 0x0E, 0x94, 0xA2, 0x6D, 0xC8 };

        // protect level of each key found, by handle
        private Dictionary<Int64, KeyState> keyStates = new Dictionary<Int64, KeyState>();

        // false where InstanceMutex can't be built, and the exchanges go on without it
        private Boolean mutexHeld;

        // constructor
        public HidTransport()
        {
            try
            {
                InstanceMutex.Acquire();
                mutexHeld = true;
            }
            catch (IdentityNotMappedException)
            {
                // Mono on Linux maps no account to a Windows account, so the mutex's access rules
                // can't be built.
                mutexHeld = false;
            }
        }

        // GetDevice
        public Int64 GetDevice(UInt32 vendorId, UInt32 productId, UInt32 limit, out Int64[] keyHandles, ref Int64 keyCount)
        {
            List<Int64> found = new List<Int64>();
            // a device path names its ids as vid_0925&pid_a821
            String ids = String.Format("vid_{0:x4}&pid_{1:x4}", vendorId, productId);
            Guid hidGuid = NativeMethods.HidGuid();
            NativeMethods.DeviceInterfaceData interfaceData = new NativeMethods.DeviceInterfaceData();

            ErrorStore.Record(ErrorCode.ERROR_NONE);
            keyHandles = new Int64[0];
            keyCount = 0;

            // Handles of an earlier search are closed, so each key found starts anew at level 2.
            foreach (Int64 oldHandle in keyStates.Keys)
                NativeMethods.CloseHandle(new IntPtr(oldHandle));
            keyStates.Clear();

            // DIGCF_PRESENT | DIGCF_DEVICEINTERFACE, 0x02 | 0x10
            IntPtr deviceInfoSet = NativeMethods.SetupDiGetClassDevs(ref hidGuid, null, IntPtr.Zero, NativeMethods.ReportTypeOutput | NativeMethods.ReportTypeFeature);
            if (deviceInfoSet == NativeMethods.InvalidHandle)
            {
                ErrorStore.Record(ErrorCode.ERROR_NO_KEY);
                return 1;
            }

            interfaceData.Size = Marshal.SizeOf(interfaceData);

            for (UInt32 index = 0; found.Count < limit; index++)
            {
                NativeMethods.DeviceInterfaceDetail detail = new NativeMethods.DeviceInterfaceDetail();
                UInt32 requiredSize = 0;

                if (!NativeMethods.SetupDiEnumDeviceInterfaces(deviceInfoSet, 0, ref hidGuid, index, ref interfaceData))
                    break;

                // SP_DEVICE_INTERFACE_DETAIL_DATA_A: 8 on 64-bit Windows, 5 on 32-bit
                detail.CbSize = (IntPtr.Size == 8) ? 8 : 5;

                if (!NativeMethods.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, ref detail, (UInt32)Marshal.SizeOf(detail), ref requiredSize, IntPtr.Zero))
                    continue;

                if (!detail.DevicePath.ToLowerInvariant().Contains(ids))
                    continue;

                IntPtr handle = NativeMethods.CreateFile(detail.DevicePath,
                                                         NativeMethods.GenericRead | NativeMethods.GenericWrite,
                                                         NativeMethods.ShareRead | NativeMethods.ShareWrite,
                                                         IntPtr.Zero,
                                                         NativeMethods.OpenExisting,
                                                         NativeMethods.NoFlags,
                                                         IntPtr.Zero);
                if (handle == NativeMethods.InvalidHandle)
                    continue;

                KeyState state = new KeyState();
                state.Level = (Int32)KeyMode.CMD_PROTECT_LEVEL2;
                keyStates[handle.ToInt64()] = state;
                found.Add(handle.ToInt64());
            }

            NativeMethods.SetupDiDestroyDeviceInfoList(deviceInfoSet);

            keyHandles = found.ToArray();
            keyCount = found.Count;

            if (found.Count == 0)
            {
                ErrorStore.Record(ErrorCode.ERROR_NO_KEY);
                return 2;
            }

            return 0;
        }

        // RequireProtectLevel
        public Int64 RequireProtectLevel(Int64 keyHandle, KeyMode level)
        {
            KeyState state;

            ErrorStore.Record(ErrorCode.ERROR_NONE);

            if (!keyStates.TryGetValue(keyHandle, out state))
            {
                ErrorStore.Record(ErrorCode.ERROR_INVALID_HANDLE);
                return 1;
            }

            // The handle must have been raised to the level asked, level 4 by Smart1000Verify.
            if (state.Level < (Int32)level)
            {
                ErrorStore.Record(ErrorCode.ERROR_PROTECT_LEVEL);
                return 2;
            }

            return 0;
        }

        // SetCommunicationProtectLevel
        public Int64 SetCommunicationProtectLevel(Int64 keyHandle, KeyMode level)
        {
            KeyState state;

            // Records nothing, so the error of the command before it stays the last error.
            if (!keyStates.TryGetValue(keyHandle, out state))
                return 1;

            state.Level = (Int32)level;

            return 0;
        }

        // DeviceChannelDataTranslation
        public Int64 DeviceChannelDataTranslation(Int64 keyHandle, CommandCode command, Byte p1, Byte p2, Byte[] input, Byte[] output)
        {
            Int64 ReturnValue = 0;

            ErrorStore.Record(ErrorCode.ERROR_NONE);

            if (!keyStates.ContainsKey(keyHandle))
            {
                ErrorStore.Record(ErrorCode.ERROR_INVALID_HANDLE);
                return 1;
            }

            if (input != null && input.Length > MaxPayloadSize)
            {
                ErrorStore.Record(ErrorCode.ERROR_PARAMETER);
                return 2;
            }

            if (mutexHeld && 0 != InstanceMutex.WaitForLock())
            {
                ErrorStore.Record(ErrorCode.ERROR_LOCK);
                return 3;
            }

            ReturnValue = Exchange(new IntPtr(keyHandle), command, p1, p2, input, output);

            if (mutexHeld)
                InstanceMutex.Release();

            return ReturnValue;
        }

        // one command frame out and its reply back
        private Int64 Exchange(IntPtr handle, CommandCode command, Byte p1, Byte p2, Byte[] input, Byte[] output)
        {
            Byte[] frame = new Byte[FrameSize];
            Byte[] report = new Byte[ReportSize];
            Int32 inputLength = (input == null) ? 0 : input.Length;
            Int16 length = (Int16)(inputLength + 2);
            ApduChannel channel = new ApduChannel();

            frame[1] = (Byte)command;
            frame[2] = ByteConverter.HighByte(length);
            frame[3] = ByteConverter.LowByte(length);
            if (input != null)
                ByteConverter.CopyBlock(frame, 4, input, 0, inputLength);

            // p1 and p2 stand where the reply has its status bytes.
            frame[4 + inputLength] = p1;
            frame[5 + inputLength] = p2;

            Int16 crc = (Int16)new Crc16().Calculate(frame, CrcOffset);
            frame[CrcOffset] = ByteConverter.HighByte(crc);
            frame[CrcOffset + 1] = ByteConverter.LowByte(crc);

            if (0 != DesCipher.EncryptCbc(frame, sessionKey, new Byte[KeyConstants.SmallBlockSize]))
            {
                ErrorStore.Record(ErrorCode.ERROR_SEND);
                return 4;
            }

            ByteConverter.CopyBlock(report, 1, frame, 0, FrameSize);
            if (0 == NativeMethods.HidD_SetFeature(handle, report, ReportSize))
            {
                ErrorStore.Record(ErrorCode.ERROR_SEND);
                return 5;
            }

            if (0 == NativeMethods.HidD_GetFeature(handle, report, ReportSize))
            {
                ErrorStore.Record(ErrorCode.ERROR_RECEIVE);
                return 6;
            }

            ByteConverter.CopyBlock(frame, 0, report, 1, FrameSize);
            if (0 != channel.UnwrapReply(frame, sessionKey))
            {
                ErrorStore.Record(ErrorCode.ERROR_RECEIVE);
                return 7;
            }

            // A status other than 0x9000 or 0x61xx is recorded as the error.
            if (!channel.IsStatusOk())
            {
                ErrorStore.Record((ErrorCode)channel.GetStatusWord());
                return 8;
            }

            if (output != null && 0 != channel.WriteData(output))
            {
                ErrorStore.Record(ErrorCode.ERROR_RECEIVE);
                return 9;
            }

            return 0;
        }
    }
}
