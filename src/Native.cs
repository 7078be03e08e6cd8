/*
 * Gathers the user32 calls used for window placement, styles, mouse and key state, and synthetic
 * key presses. The private wrappers combine a raw call with its constants. The public constants
 * carry Windows' own message, style and flag values for callers elsewhere.
 */
using System;
using System.Runtime.InteropServices;

namespace LockSee
{
    // The Win32 calls and values LockSee uses, with Windows' own numbers.
    internal static class Native
    {
        /// <summary>
        /// SetWindowPos flags, combined with | as in KeepTopmost.
        /// </summary>
        public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;
        /// <summary>
        /// Extended window styles that are ORed in through AddExStyle.
        /// </summary>
        public const int WS_EX_TOOLWINDOW = 0x00000080, WS_EX_NOACTIVATE = 0x08000000;
        /// <summary>
        /// WM_SETTINGCHANGE arrives with SPI_SETWORKAREA in wParam when the work area changes.
        /// Returning MA_NOACTIVATE from WM_MOUSEACTIVATE keeps a click from activating the window.
        /// </summary>
        public const int WM_SETTINGCHANGE = 0x001A, WM_MOUSEACTIVATE = 0x0021, WM_DISPLAYCHANGE = 0x007E;
        public const int MA_NOACTIVATE = 3;
        public const int SPI_SETWORKAREA = 0x002F;
        private const int SPI_GETWORKAREA = 0x0030, GWL_EXSTYLE = -20, SM_SWAPBUTTON = 23;
        private const int VK_LBUTTON = 0x01, VK_RBUTTON = 0x02;
        private const uint KEYEVENTF_KEYUP = 0x0002;
        /// <summary>
        /// Passed as the insert-after handle, -1 puts the window in the topmost band.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        /// <summary>
        /// Sequential layout matches the field order of the Win32 structs for marshaling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out POINT p);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hwnd, out RECT r);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")]
        private static extern bool SystemParametersInfo(int action, int param, ref RECT r, int winIni);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vk);

        [DllImport("user32.dll")]
        private static extern short GetKeyState(int vk);

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);

        /// <summary>
        /// The primary monitor's work area in device pixels.
        /// </summary>
        public static RECT PrimaryWorkArea()
        {
            var r = new RECT();
            // The result is not checked, so a failed call returns the rect still zeroed.
            SystemParametersInfo(SPI_GETWORKAREA, 0, ref r, 0);
            return r;
        }

        public static void KeepTopmost(IntPtr hwnd)
        {
            // NOMOVE and NOSIZE make the zero position and size ignored, so only the z-order
            // changes.
            SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }

        public static void AddExStyle(IntPtr hwnd, int style)
        {
            // Reads the extended style first, so the existing bits stay and the new style is added
            // to them.
            SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | style);
        }

        // The primary button is the right one when the buttons are swapped.
        public static bool IsPrimaryButtonDown()
        {
            int vk = GetSystemMetrics(SM_SWAPBUTTON) != 0 ? VK_RBUTTON : VK_LBUTTON;
            // The high bit (0x8000) of GetAsyncKeyState is set while the key is physically down.
            return (GetAsyncKeyState(vk) & 0x8000) != 0;
        }

        // Whether a lock key such as Caps Lock (20) or Num Lock (144) is on.
        public static bool IsKeyToggled(int vk)
        {
            // The low bit of GetKeyState is the key's toggle state.
            return (GetKeyState(vk) & 1) != 0;
        }

        // Presses and releases the key for the whole system, so the program with focus gets it.
        public static void PressKey(int vk)
        {
            // A key-down and then a key-up with scan code 0 make one full press.
            keybd_event((byte)vk, 0, 0, UIntPtr.Zero);
            keybd_event((byte)vk, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        }
    }
}
