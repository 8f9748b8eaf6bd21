/*
 * Declares the Win32 entry points and data layouts for finding, opening and talking to HID
 * devices. setupapi.dll lists HID-class device interfaces, kernel32.dll opens and closes them by
 * path, hid.dll reads capabilities and exchanges feature reports, and user32.dll registers for
 * device notifications. The Win32 sequence these support runs HidGuid, SetupDiGetClassDevs,
 * SetupDiEnumDeviceInterfaces, SetupDiGetDeviceInterfaceDetail for the path, CreateFile, then
 * HidD_GetPreparsedData and HidP_GetCaps. Every import sets SetLastError, so
 * Marshal.GetLastWin32Error gives the cause after a failed call.
 */
using System;
using System.Runtime.InteropServices;

namespace HidInterop
{
    class NativeMethods
    {
        public const Int32 ErrorNoMatch = 537;
        public const Int32 FlagSetupOnly = 32768;
        public const Int32 FlagOverlappedAlt = 32772;
        public const int ReportTypeOutput = 0x2;
        public const int ReportTypeFeature = 0x10;
        public const Int32 IoControlCode = 5;
        /// <summary>
        /// Flags for SetupDiGetClassDevs: DIGCF_PRESENT keeps only devices attached now, and
        /// DIGCF_ALLCLASSES ignores the class GUID.
        /// </summary>
        public const UInt32 DigcfPresent = 0x00000001;
        public const UInt32 DigcfAllClasses = 0x00000002;
        /// <summary>
        /// CreateFile share modes that let other handles read and write the same device at the same
        /// time.
        /// </summary>
        public const UInt32 ShareRead = 0x00000001;
        public const UInt32 ShareWrite = 0x00000002;
        /// <summary>
        /// Access rights for CreateFile's desiredAccess; combine both with OR for a read-write
        /// handle.
        /// </summary>
        public const UInt32 GenericRead = 0x80000000;
        public const UInt32 GenericWrite = 0x40000000;
        /// <summary>
        /// CreateFile creation dispositions; opening an existing device path needs OPEN_EXISTING,
        /// because such a path cannot be created.
        /// </summary>
        public const UInt32 OpenExisting = 0x00000003;
        public const UInt32 CreateNew = 0x00000001;
        public const UInt32 FileWriteAccess = 0x40000000;
        public const UInt32 OpenAlways = 0x00000004;
        public const UInt32 TruncateExisting = 0x00000005;

        public const Int32 NoFlags = 0;
        /// <summary>
        /// Win32 ERROR_IO_PENDING means an overlapped read or write has started and not yet
        /// completed; it is not a failure.
        /// </summary>
        public const UInt32 ErrorIoPending = 997;
        /// <summary>
        /// All 32 bits set, which is the UInt32 form of -1.
        /// </summary>
        public const UInt32 MaxUnsigned = 0xFFFFFFFF;
        /// <summary>
        /// RegisterDeviceNotification returns this null handle on failure.
        /// </summary>
        public static IntPtr ZeroHandle = IntPtr.Zero;
        /// <summary>
        /// CreateFile and SetupDiGetClassDevs signal failure with INVALID_HANDLE_VALUE rather than
        /// with a null handle, so their results must be checked against this value.
        /// </summary>
        public static IntPtr InvalidHandle = new IntPtr (-1);
        public static Int32 ReferenceCount = 1;
        public static Int32 PendingCount = 0;

        /// <summary>
        /// Fills hidGuid with the device interface class GUID for HID devices; HidGuid wraps this
        /// call.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern void HidD_GetHidGuid(out System.Guid hidGuid);


        /// <summary>
        /// SetupDiGetClassDevs
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, [MarshalAs(UnmanagedType.LPStr)] string enumerator, IntPtr parentWindow, UInt32 flags);


        /// <summary>
        /// SetupDiDestroyDeviceInfoList
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern Int32 SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);


        /// <summary>
        /// SetupDiEnumDeviceInterfaces
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern Boolean SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, UInt32 deviceInfoData, ref Guid interfaceClassGuid, UInt32 memberIndex, ref DeviceInterfaceData deviceInterfaceData);


        /// <summary>
        ///  SetupDiGetDeviceInterfaceDetail
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern Boolean SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref DeviceInterfaceData deviceInterfaceData, IntPtr deviceInterfaceDetailData, UInt32 detailDataSize, ref UInt32 requiredSize, IntPtr deviceInfoData);


        /// <summary>
        /// SetupDiGetDeviceInterfaceDetail
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern Boolean SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref DeviceInterfaceData deviceInterfaceData, ref DeviceInterfaceDetail deviceInterfaceDetailData, UInt32 detailDataSize, ref UInt32 requiredSize, IntPtr deviceInfoData);


        /// <summary>
        ///  RegisterDeviceNotification
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", SetLastError = true)]
        internal static extern IntPtr RegisterDeviceNotification(IntPtr recipient, DeviceBroadcastHeader notificationFilter, UInt32 flags);


        /// <summary>
        ///  UnregisterDeviceNotification
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern Boolean UnregisterDeviceNotification(IntPtr handle);


        /// <summary>
        /// HidD_GetPreparsedData
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Boolean HidD_GetPreparsedData(IntPtr hidDeviceObject, out IntPtr preparsedData);


        /// <summary>
        /// HidD_FreePreparsedData
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Boolean HidD_FreePreparsedData(IntPtr preparsedData);

        /// <summary>
        /// HidP_GetCaps
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Int32 HidP_GetCaps(IntPtr preparsedData, out HidpCaps capabilities);


        /// <summary>
        /// HidD_SetFeature
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern int HidD_SetFeature(IntPtr hidDeviceObject, byte[] reportBuffer, UInt32 reportBufferLength);
        


        /// <summary>
        /// HidD_GetFeature
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern int HidD_GetFeature(IntPtr hidDeviceObject, byte[] reportBuffer, UInt32 reportBufferLength);


        /// <summary>
        ///  CreateFile
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr CreateFile([MarshalAs(UnmanagedType.LPStr)]string fileName, UInt32 desiredAccess, UInt32 shareMode, IntPtr securityAttributes, UInt32 creationDisposition, UInt32 flagsAndAttributes, IntPtr templateFile);
        

        /// <summary>
        /// CloseHandle
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Int32 CloseHandle(IntPtr handle);

        /// <summary>
        /// Returns false on failure, and the reason is then available as the last Win32 error.
        /// </summary>
        internal static bool UnregisterNotification(IntPtr handle)
        {
            return UnregisterDeviceNotification(handle);
        }

        /// <summary>
        /// Returns the HID interface class GUID, to pass as classGuid to SetupDiGetClassDevs and as
        /// interfaceClassGuid to SetupDiEnumDeviceInterfaces.
        /// </summary>
        internal static Guid HidGuid()
        {
            Guid hidGuid;
            HidD_GetHidGuid(out hidGuid);
            return hidGuid;
        }



        /// <summary>
        /// Being a class, this is passed to RegisterDeviceNotification by pointer. Size must hold
        /// its marshaled byte count before the call. The field order follows
        /// DEV_BROADCAST_DEVICEINTERFACE, with Name stored inline as 256 UTF-16 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        internal class DeviceBroadcastHeader
        {
            public Int32 Size;
            /// <summary>
            /// Selects the kind of notification; device interface notifications use
            /// DBT_DEVTYP_DEVICEINTERFACE here.
            /// </summary>
            public Int32 DeviceType;
            public Int32 Reserved;
            public Guid ClassGuid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=256)]
            public string Name;
        }

    

        /// <summary>
        /// Mirrors HIDP_CAPS field for field. HidP_GetCaps fills it from preparsed data, which must
        /// stay allocated until that call returns and then be released with HidD_FreePreparsedData.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct HidpCaps
        {
            public Int16 Usage;
            public Int16 UsagePage;
            /// <summary>
            /// Report lengths include the report ID byte, so a buffer for HidD_GetFeature or
            /// HidD_SetFeature needs FeatureReportByteLength bytes with the ID in byte 0.
            /// </summary>
            public Int16 InputReportByteLength;
            public Int16 OutputReportByteLength;
            public Int16 FeatureReportByteLength;
            /// <summary>
            /// Seventeen reserved Int16 values are kept inline so that the counts after them sit at
            /// their native offsets.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public Int16[] ReservedBlock;
            public Int16 NumberCollectionNodes;
            public Int16 NumberInputButtonCaps;
            public Int16 NumberInputValueCaps;
            public Int16 NumberInputDataIndices;
            public Int16 NumberOutputButtonCaps;
            public Int16 NumberOutputValueCaps;
            public Int16 NumberOutputDataIndices;
            public Int16 NumberFeatureButtonCaps;
            public Int16 NumberFeatureValueCaps;
            public Int16 NumberFeatureDataIndices;
        }

        /// <summary>
        /// Receives the device path from the overload of SetupDiGetDeviceInterfaceDetail that takes
        /// this struct. The overload taking IntPtr can be called with IntPtr.Zero and a size of 0
        /// to learn requiredSize first.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct DeviceInterfaceDetail
        {
            /// <summary>
            /// The caller must set this before the call; setupapi checks it against the size of its
            /// own fixed header, not the size of this whole struct.
            /// </summary>
            public Int32 CbSize;
            /// <summary>
            /// 256 characters stored inline; with no CharSet on the struct they marshal as ANSI,
            /// the same form CreateFile's LPStr path parameter takes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string DevicePath;
        }


        /// <summary>
        /// Packed sequential layout: four UInt32 fields, then a pointer-sized field. That makes it
        /// 20 bytes in a 32-bit process and 24 in a 64-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct DeviceAttributes
        {
            public UInt32 Size;
            public UInt32 VendorId;
            public UInt32 ProductId;
            public UInt32 VersionNumber;
            public IntPtr Extra;
        }

        /// <summary>
        /// SP_DEVICE_INTERFACE_DATA
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct DeviceInterfaceData
        {
            /// <summary>
            /// SetupDiEnumDeviceInterfaces requires Size to hold this struct's native size before
            /// each call.
            /// </summary>
            public Int32 Size;
            public Guid InterfaceClassGuid;
            public Int32 Flags;
            /// <summary>
            /// Reserved is pointer-sized, so with Pack = 1 the struct is 28 bytes in a 32-bit
            /// process and 32 in a 64-bit one.
            /// </summary>
            public IntPtr Reserved;
        }

    }
}
