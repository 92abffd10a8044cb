using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Melon
{
    public static class Win32
    {
        #region Native methods

        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private const uint SPI_GETSCREENSAVERRUNNING = 0x0072;
        /// <summary>
        /// This restores a minimised or maximised window to its normal size and position.
        /// </summary>
        private const int SW_SHOWNORMAL = 1;

        [DllImport("user32.dll", EntryPoint = "GetLastInputInfo")]
        private static extern bool getLastInputInfo(ref LASTINPUTINFO plii);

        [DllImport("kernel32.dll", EntryPoint = "GetTickCount")]
        private static extern uint getTickCount();

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
        private static extern bool systemParametersInfo(uint uiAction, uint uiParam, ref bool pvParam, uint fWinIni);

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr sendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        private static extern bool postMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool getWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll", EntryPoint = "MoveWindow")]
        private static extern bool moveWindow(IntPtr hWnd, int x, int y, int nWidth, int nHeight, bool bRepaint);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool showWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint getWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        #endregion

        public static TimeSpan IdleTime
        {
            get
            {
                LASTINPUTINFO lii = new LASTINPUTINFO();
                // cbSize must hold the struct size before the call.
                lii.cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO));
                // If the call fails, idle time is reported as zero.
                if (!getLastInputInfo(ref lii))
                    return TimeSpan.Zero;

                // the tick count wraps every 49.7 days: unsigned arithmetic copes with that
                return TimeSpan.FromMilliseconds(unchecked(getTickCount() - lii.dwTime));
            }
        }

        public static bool ScreensaverRunning
        {
            get
            {
                bool running = false;
                // The result is not checked. If the call fails, running stays false.
                systemParametersInfo(SPI_GETSCREENSAVERRUNNING, 0, ref running, 0);
                return running;
            }
        }

        public static int SendMessage(int hWnd, int msg, int wParam, int lParam)
        {
            // The pointer-sized result keeps only its low 32 bits.
            return unchecked((int)sendMessage(new IntPtr(hWnd), (uint)msg, new IntPtr(wParam), new IntPtr(lParam)).ToInt64());
        }

        public static bool PostMessage(int hWnd, int msg, int wParam, int lParam)
        {
            return postMessage(new IntPtr(hWnd), (uint)msg, new IntPtr(wParam), new IntPtr(lParam));
        }

        public static bool MoveWindow(IntPtr hWnd, int x, int y)
        {
            RECT r;
            if (!getWindowRect(hWnd, out r))
                return false;

            // The current width and height are kept; only the position changes.
            return moveWindow(hWnd, x, y, r.Right - r.Left, r.Bottom - r.Top, true);
        }

        public static bool ShowWindow(IntPtr hWnd)
        {
            return showWindow(hWnd, SW_SHOWNORMAL);
        }

        public static Process GetProcessFromHWND(IntPtr hWnd)
        {
            uint pid = 0;
            getWindowThreadProcessId(hWnd, out pid);
            // GetProcessById throws ArgumentException when no process has that id.
            return Process.GetProcessById((int)pid);
        }

        public static class Memory
        {
            [StructLayout(LayoutKind.Sequential)]
            private struct MEMORYSTATUSEX
            {
                public uint dwLength;
                public uint dwMemoryLoad;
                public ulong ullTotalPhys;
                public ulong ullAvailPhys;
                public ulong ullTotalPageFile;
                public ulong ullAvailPageFile;
                public ulong ullTotalVirtual;
                public ulong ullAvailVirtual;
                public ulong ullAvailExtendedVirtual;
            }

            /// <summary>
            /// SetLastError lets Marshal.GetLastWin32Error report why a call failed.
            /// </summary>
            [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx", SetLastError = true)]
            private static extern bool globalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

            private static bool getStatus(out MEMORYSTATUSEX status)
            {
                status = new MEMORYSTATUSEX();
                status.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
                return globalMemoryStatusEx(ref status);
            }

            public static int UsedPhysicalPercent
            {
                get
                {
                    MEMORYSTATUSEX status;
                    // The result is not checked. On failure the freshly zeroed struct gives 0%.
                    getStatus(out status);
                    return (int)status.dwMemoryLoad;
                }
            }

            /// <summary>
            /// total and available are set even when the call fails, so check the result. The order
            /// is total then available, unlike the two methods below.
            /// </summary>
            public static bool GetPageFile(out ulong total, out ulong available)
            {
                MEMORYSTATUSEX status;
                bool ok = getStatus(out status);
                total = status.ullTotalPageFile;
                available = status.ullAvailPageFile;
                return ok;
            }

            public static bool GetPhysicalMemory(out ulong available, out ulong total)
            {
                MEMORYSTATUSEX status;
                bool ok = getStatus(out status);
                available = status.ullAvailPhys;
                total = status.ullTotalPhys;
                return ok;
            }

            public static bool GetVirtualMemory(out ulong available, out ulong total)
            {
                MEMORYSTATUSEX status;
                bool ok = getStatus(out status);
                available = status.ullAvailVirtual;
                total = status.ullTotalVirtual;
                return ok;
            }
        }
    }
}
