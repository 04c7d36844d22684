/*
 * Declares the platform-invoke entry points the updater uses, along with the enums, flags,
 * structure and callback type that their signatures need. The update client and AVSL calls take a
 * device or board index and return a status enum, while the user32 calls move windows and the
 * cursor and set progress bar states. A static list holds the boards found through AVSL as
 * identifier:index strings, shared by whatever code fills and reads it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Sv2Updater
{
    /// <summary>
    /// The native calls of the updater: the cards' update client (library "UpdateClient"), their
    /// AVSL board library (library "AVSL") and the window calls of user32.dll.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// The library names carry no extension, so the runtime's probing adds the platform's
        /// suffix when it loads them.
        /// </summary>
        private const string UpdateClientLibrary = "UpdateClient";
        private const string AvslLibrary = "AVSL";
        private const string User32Library = "user32.dll";

        /// <summary>
        /// Progress bar states sent with PBM_SETSTATE.
        /// </summary>
        public const int PBST_NORMAL = 1;
        /// <summary>
        /// On a themed progress bar, PBST_ERROR turns the bar red and PBST_PAUSED turns it yellow,
        /// and PBST_NORMAL restores the normal colour.
        /// </summary>
        public const int PBST_ERROR = 2;
        public const int PBST_PAUSED = 3;

        /// <summary>
        /// One "UniqueIdentifier:avslIndex" entry per board that AVSL reports.
        /// </summary>
        public static List<string> avslDeviceList;

        /// <summary>
        /// The status codes of the update client calls and of the callback. Only these three values
        /// have names, so any other native result shows up as an unnamed number.
        /// </summary>
        public enum UpdateStatus
        {
            Status_OK = 0,
            Status_FAIL = 1,
            Status_SERVER_NOT_ANSWERING = 2
        }

        /// <summary>
        /// Only success has a name here, so any other AVSL result arrives as an unnamed AVSL_Error
        /// value and can only be tested against ERR_NONE.
        /// </summary>
        public enum AVSL_Error
        {
            ERR_NONE = 0
        }

        /// <summary>
        /// A click is one mouse_event call with LEFTDOWN followed by one with LEFTUP.
        /// </summary>
        public enum MouseEvent : uint
        {
            MOUSEEVENTF_LEFTDOWN = 0x0002,
            MOUSEEVENTF_LEFTUP = 0x0004
        }

        /// <summary>
        /// Sequential layout keeps the four ints in the order of the Win32 RECT, which
        /// GetWindowRect fills in screen coordinates; reordering the fields would swap the edges
        /// read back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Called by the update client with the message text of the event in pvContext.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate UpdateStatus UpdateClient_Callback(uint uiDeviceIndex, uint uiEvent, uint uiData, IntPtr pvContext);

        [DllImport(UpdateClientLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint GetDeviceCount();

        /// <summary>
        /// The delegate is marshalled to a native function pointer that the garbage collector does
        /// not track. The caller must therefore keep a reference to the delegate for as long as the
        /// client may call it.
        /// </summary>
        [DllImport(UpdateClientLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern UpdateStatus Connect(uint uiDeviceIndex, UpdateClient_Callback callback, IntPtr pvContext);

        [DllImport(UpdateClientLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern UpdateStatus Disconnect(uint uiDeviceIndex);

        [DllImport(UpdateClientLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern UpdateStatus UpdateClient_GetBoardInformation(uint uiDeviceIndex, ref uint uiBusLocation, ref uint uiVendorDeviceId);

        /// <summary>
        /// GetFirstTag starts a walk over the device's tags and GetNextTag continues it. Each call
        /// writes the tag number, its size and a native pointer to its data back through the ref
        /// arguments.
        /// </summary>
        [DllImport(UpdateClientLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern UpdateStatus UpdateClient_GetFirstTag(uint uiDeviceIndex, ref ushort pTag, ref uint uiSize, ref IntPtr hData);

        [DllImport(UpdateClientLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern UpdateStatus UpdateClient_GetNextTag(uint uiDeviceIndex, ref ushort pTag, ref uint uiSize, ref IntPtr hData);

        [DllImport(UpdateClientLibrary, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern UpdateStatus UpdateClient_SetSystemDate(uint uiDeviceIndex, char[] dateString, uint uiFlags);

        [DllImport(UpdateClientLibrary, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern UpdateStatus UpdateClient_SendUpdateFile(uint uiDeviceIndex, char[] fileName);

        [DllImport(UpdateClientLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern UpdateStatus UpdateClient_DoUpdate(uint uiDeviceIndex, uint uiUpdateParameters);

        [DllImport(UpdateClientLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern UpdateStatus UpdateClient_Reboot(uint uiDeviceIndex, uint uiFlags);

        [DllImport(UpdateClientLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern UpdateStatus UpdateClient_ResetMaintenanceMode(uint uiDeviceIndex);

        /// <summary>
        /// The board count comes back through the out argument; the return value only says whether
        /// the call worked.
        /// </summary>
        [DllImport(AvslLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern AVSL_Error avslGetBoardCount(out uint uiBoardCount);

        /// <summary>
        /// Fills the five 32-byte buffers with NUL-terminated strings.
        /// </summary>
        [DllImport(AvslLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern AVSL_Error avslGetBoardInfo(uint uiBoardIndex, [Out] byte[] serial, [Out] byte[] sdi, [Out] byte[] board, [Out] byte[] device, [Out] byte[] mac, out uint uiBoardId, out uint uiNumBoard);

        [DllImport(AvslLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern AVSL_Error avslRebootInMaintenanceMode(uint uiBoardIndex);

        [DllImport(User32Library)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// MarshalAs(UnmanagedType.Bool) maps the four-byte Win32 BOOL to a managed bool, as on the
        /// other user32 calls that return one.
        /// </summary>
        [DllImport(User32Library)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowRect(IntPtr hWnd, ref RECT rect);

        [DllImport(User32Library)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetCursorPos(int x, int y);

        /// <summary>
        /// Without a move flag the dx and dy arguments are ignored, so the click lands wherever
        /// SetCursorPos left the cursor.
        /// </summary>
        [DllImport(User32Library)]
        public static extern void mouse_event(uint dwFlags, uint dx, uint dy, uint dwData, uint dwExtraInfo);

        [DllImport(User32Library)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport(User32Library)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool BringWindowToTop(IntPtr hWnd);
    }
}
