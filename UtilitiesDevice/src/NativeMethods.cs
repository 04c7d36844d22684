namespace Utilities.Device
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Provides access to native library functions.
    /// </summary>
    internal class NativeMethods
    {
        private const string LiberatusLibraryDllName = "/usr/lib/libLiberatus.so";

        #region Public methods
        /// <summary>
        /// Called to start the IP change monitoring (and the callback mechanism).
        /// </summary>
        /// <param name="IpChangeCallback">The callback that will be called with any data.</param>
        /// <returns>0 if success</returns>
        [DllImport("libNetInterfaceMonitor", CallingConvention = CallingConvention.Cdecl)]
        public static extern int StartMonitoringIPChanges(OnIPChange IpChangeCallback);

        /// <summary>
        /// Called to stop the IP change monitoring and callbacks.
        /// </summary>
        [DllImport("libNetInterfaceMonitor", CallingConvention = CallingConvention.Cdecl)]
        public static extern void StopMonitoringIPChanges();

        /// <summary>
        /// An absolute path binds only on a device that has this file; any call throws
        /// DllNotFoundException elsewhere.
        /// </summary>
        [DllImport(LiberatusLibraryDllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Liberatus_Load();

        [DllImport(LiberatusLibraryDllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Liberatus_LoadLite();

        [DllImport(LiberatusLibraryDllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Liberatus_UnLoad();

        [DllImport(LiberatusLibraryDllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint Liberatus_Version();

        [DllImport(LiberatusLibraryDllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint Liberatus_GetDeviceCount();

        [DllImport(LiberatusLibraryDllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr Liberatus_GetDevice(uint index);

        /// <summary>
        /// boardInfo must come from Create so that Size matches the layout the native side expects.
        /// </summary>
        [DllImport(LiberatusLibraryDllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern LStatus LBoard_GetBoardInformation(IntPtr deviceHandle, ref LBoard_Info boardInfo);
        #endregion

        /// <summary>
        /// Callback delegate.
        /// </summary>
        /// <param name="returnData">See <see cref="InterfaceChangeEventData"/></param>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void OnIPChange(ref InterfaceChangeEventData returnData);

        /// <summary>
        /// Notifies the service manager about the state of the service.
        /// </summary>
        /// <param name="unset_environment">Whether the notification environment should be unset.</param>
        /// <param name="state">The state to report, e.g. READY=1</param>
        [DllImport("libsystemd.so.0")]
        public static extern int sd_notify(int unset_environment, string state);

        /// <summary>
        /// Represents the board information about a device.
        /// </summary>
        /// <remarks>
        /// The layout and member variables of this structure must match the C / C++ side definitions.
        /// </remarks>
        [StructLayout(LayoutKind.Sequential)]
        public struct LBoard_Info
        {
            /// <summary>
            /// Field order, types and the 64-character string widths set the marshalled layout;
            /// changing any of them breaks the struct shared with native code.
            /// </summary>
            public uint Size;
            public ushort DevID;
            public ushort VendorID;
            public uint SubSystemID;
            public uint AsicRev;
            public uint PcbRev;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string ProductName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string SerialNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string PCBNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string FirmwareVersion;
            public uint MemorySize;
            public uint CpuMemorySize;
            public uint MaxApertureSize;
            public ulong MemAddress;
            public ulong RegAddress;
            public uint BusNumber;
            public uint DeviceNumber;
            public uint FunctionNumber;
            public uint SlotNumber;
            public uint ChipIndex;
            public uint ChipCount;

            public static LBoard_Info Create()
            {
                LBoard_Info info = new LBoard_Info();
                // Size is the marshalled size, which lets the native side check the struct version
                // it was given.
                info.Size = (uint)Marshal.SizeOf(info);
                return info;
            }

            public override string ToString()
            {
                return string.Format("ProductName={0} SerialNumber={1} FirmwareVersion={2} PCBNumber={3} PnPID=VEN_{4:X4}&DEV_{5:X4}&SUBSYS_{6:X8}  ASIC_REV={7} PCB_REV={8}", ProductName, SerialNumber, FirmwareVersion, PCBNumber, VendorID, DevID, SubSystemID, AsicRev, PcbRev);
            }
        }

        // Type of change reported by the network interface monitor
        public enum ChangeType
        {
            ADD,
            DELETE
        }

        // Interface change data reported by the network interface monitor
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct InterfaceChangeEventData
        {
            /// <summary>
            /// The enum is marshalled as a 4-byte int, and ADD=0, DELETE=1 must match the native
            /// values.
            /// </summary>
            public ChangeType operation;

            /// <summary>
            /// Names and addresses longer than 31 characters are cut off when marshalled, since one
            /// byte is kept for the terminator.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string InterfaceName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string IPAdress;
        }

        // The Liberatus_SDK Status (see Liberatus_SDK.h LStatus)
        public enum LStatus
        {
            /// <summary>
            /// Negative values are errors and zero or positive values are success statuses, so
            /// success checks should test &gt;= 0 and not just equality with Ok.
            /// </summary>
            ReorderedSequencePending = -102, // The host node for a Reordered DDS Sequence has not receive all its pts probes.
            EndOfStream           = -101,
            InfoNotAvailable      = -100,
            CommandPending        =  -13,
            Canceled              =  -12,
            DeviceThreadCommandQueueFull =  -11,
            Unsupported           =  -10,
            AccessDenied          =   -9,
            ResourcesBusy         =   -8,
            OutOfResources        =   -7,
            OutOfMemory           =   -6,
            NoMoreData            =   -4,
            Timeout               =   -3,
            InvalidParameter      =   -2,
            Fail                  =   -1,
            Ok                    =    0, // positive return values are statuses
            NotOptimal            =    1,
            OkIncompleteReorderedSequence = 102,  // The Reordered DDS Sequence has resumed, but not all pts probes arrive (some may never come)
            OkMissingFirstSPS = 103,
            OkStreamNotLowLatency = 104,
        }
    }
}
