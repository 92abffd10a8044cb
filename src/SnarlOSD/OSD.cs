/*
 * Talks to a SnarlOSD window found by its class name and title. IsRunning and AdminStatus only
 * check whether that window exists, TellToQuit sends it a message with no data, and Send passes a
 * query string to it as a WM_COPYDATA message. Every call looks the window up again, so nothing is
 * cached between calls.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Text;
using Melon;

namespace SnarlOSD
{
    public static class OSD
    {
        public const int R5_BOOSTER = 40;

        const int WM_COPYDATA = 0x004A;
        const int S7CODE = 0x534E4CFF;

        #region import

		[DllImport("user32.dll", EntryPoint = "FindWindow")]
		private static extern IntPtr FindWindow(string strClassName, string nptWindowName);

		[DllImport("User32.dll", EntryPoint = "SendMessage")]
		private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
		
		[DllImport("User32.dll", EntryPoint = "SendMessage")]
		private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, ref COPYDATASTRUCTL lParam);

		#endregion

		private struct COPYDATASTRUCTL
		{
			public IntPtr dwData;
			public int cbData;
			public IntPtr lpData;
		}

		private static IntPtr _getWindow()
		{
			return FindWindow("w>SnarlOSD", "SnarlOSD");
		}

		public static string AdminStatus()
		{
			if(IsRunning)
				return "<font class='ok'><b>Running</b></font>";
			return "<font class='warn'><b>Not running</b></font>";
		}

		public static bool IsRunning
		{
			get
			{
				return (_getWindow() != IntPtr.Zero);
			}
		}

		public static void TellToQuit()
		{
			var owner = _getWindow();
			if(owner != System.IntPtr.Zero)
				SendMessage(owner, 0x0010, 0, 0);
		}
		
		// utf8 encode the query string

		public static int Send(string queryString, int senderhWnd)
		{
			// Returns 0 without sending when no window is found. The string goes as UTF-8 bytes in
			// unmanaged memory; SendMessage waits for the receiver, so the buffer is freed right
			// after, and the receiver's reply is returned.
			var owner = _getWindow();
			if(owner == System.IntPtr.Zero)
			{
				System.Console.WriteLine("SnarlOSD not running!");
				return 0;
			}

			System.Console.WriteLine("SnarlOSD found");

			byte[] bp = new UTF8Encoding().GetBytes(queryString);
			int res = 0;

			COPYDATASTRUCTL c;
			c.dwData = (IntPtr)S7CODE;
			c.cbData = bp.Length;
			c.lpData = Marshal.AllocHGlobal(bp.Length);
			Marshal.Copy(bp, 0, c.lpData, bp.Length);

			res = SendMessage(owner, WM_COPYDATA, senderhWnd, ref c);
			Marshal.FreeHGlobal(c.lpData);

			System.Console.WriteLine("SendMessage() returned " + res);

			return res;
		}

		/// <summary>
		/// Works out to 764 minus the code: e.g. 500 gives -(500 - 40 - 1024 + 300) = 264.
		/// </summary>
		public static SnarlSupport.SnarlStatusCodes ConvertToStatusCode(OSDNotificationCodes code)
		{
			int c = (int)code;
			c = (c - R5_BOOSTER - 1024 + 300);
			c=-c;

			return (SnarlSupport.SnarlStatusCodes)c;
		}
	}
}
