using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Snarl50
{
	/// <summary>
	/// A hidden top-level window that other applications can find by its class and title and
	/// send window messages to (WM_COPYDATA requests, SnarlOSD callbacks).  Subclasses handle
	/// the messages by overriding CustomWndProc.
	/// </summary>
	public class CustomWindow : IDisposable
	{
		/// <summary>
		/// RegisterClassExW fails with this code when the class name is already registered; Go then
		/// goes on and creates the window with the existing class.
		/// </summary>
		private const int ERROR_CLASS_ALREADY_EXISTS = 1410;
		private const int WM_USER = 0x0400;

		private delegate IntPtr WndProc(IntPtr hWnd, UInt32 msg, IntPtr wParam, IntPtr lParam);

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct WNDCLASSEX
		{
			public uint cbSize;
			public uint style;
			public IntPtr lpfnWndProc;
			public int cbClsExtra;
			public int cbWndExtra;
			public IntPtr hInstance;
			public IntPtr hIcon;
			public IntPtr hCursor;
			public IntPtr hbrBackground;
			public string lpszMenuName;
			public string lpszClassName;
			public IntPtr hIconSm;
		}

		[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern UInt16 RegisterClassExW([In] ref WNDCLASSEX lpwcx);

		[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool UnregisterClassW(string lpClassName, IntPtr hInstance);

		[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr CreateWindowExW(UInt32 dwExStyle, string lpClassName, string lpWindowName, UInt32 dwStyle,
			Int32 x, Int32 y, Int32 nWidth, Int32 nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr DefWindowProcW(IntPtr hWnd, UInt32 msg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool DestroyWindow(IntPtr hWnd);

		// one procedure for every class registered here, held so it outlives every window; it hands
		// each message to the object that made its window
		private static readonly WndProc _wndProc = new WndProc(route);
		private static readonly Dictionary<IntPtr, CustomWindow> _windows = new Dictionary<IntPtr, CustomWindow>();
		private string _className = "";
		private IntPtr _hWnd = IntPtr.Zero;
		private Thread _thread;
		private WindowsFormsSynchronizationContext _ui;

		/// <summary>
		/// The window's handle (zero until Go() has created it)
		/// </summary>
		public IntPtr hWnd
		{
			get { return _hWnd; }
		}

		/// <summary>
		/// Register the window class and create the (hidden) window
		/// </summary>
		public void Go(string className, string title)
		{
			_className = className;
			// Captured so dispatch can tell whether a message arrives on the creating thread. The
			// context is null when Go runs outside a WinForms UI thread, and every message is then
			// handled inline.
			_thread = Thread.CurrentThread;
			_ui = SynchronizationContext.Current as WindowsFormsSynchronizationContext;

			WNDCLASSEX wc = new WNDCLASSEX();
			// cbSize must hold the marshalled size of the struct, or RegisterClassExW rejects it.
			wc.cbSize = (uint)Marshal.SizeOf(typeof(WNDCLASSEX));
			wc.lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc);
			wc.lpszClassName = className;

			if (RegisterClassExW(ref wc) == 0)
			{
				int err = Marshal.GetLastWin32Error();
				if (err != ERROR_CLASS_ALREADY_EXISTS)
					throw new Exception("CustomWindow: could not register window class '" + className + "' (error " + err + ")");
			}

			// No WS_VISIBLE style and zero size, so the window is never shown and exists only to
			// receive messages.
			_hWnd = CreateWindowExW(0, className, title, 0, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
			if (_hWnd == IntPtr.Zero)
				throw new Exception("CustomWindow: could not create window '" + title + "' (error " + Marshal.GetLastWin32Error() + ")");
			// The map entry is added only after CreateWindowExW returns, so messages sent during
			// creation find no entry and go to DefWindowProcW.
			lock (_windows)
				_windows[_hWnd] = this;
		}

		private static IntPtr route(IntPtr hWnd, UInt32 msg, IntPtr wParam, IntPtr lParam)
		{
			CustomWindow window;
			lock (_windows)
				_windows.TryGetValue(hWnd, out window);
			// A handle with no entry gets default handling; this covers creation and anything
			// arriving after Dispose.
			return (window != null) ? window.dispatch(hWnd, msg, wParam, lParam) : DefWindowProcW(hWnd, msg, wParam, lParam);
		}

		// as on Windows, a message posted from another thread is handled on the window's own (UI) thread;
		// a system message (below WM_USER: WM_COPYDATA and the others whose pointers hold only for the
		// call, which Windows only sends) runs there now and its result goes back to the sender
		private IntPtr dispatch(IntPtr hWnd, UInt32 msg, IntPtr wParam, IntPtr lParam)
		{
			if (_ui == null || Thread.CurrentThread == _thread)
				return CustomWndProc(hWnd, msg, wParam, lParam);

			if (msg < WM_USER)
			{
				IntPtr result = IntPtr.Zero;
				// Send blocks until the UI thread has run the handler, so its result can be
				// returned to the sender.
				_ui.Send(state => result = CustomWndProc(hWnd, msg, wParam, lParam), null);
				return result;
			}

			// A posted user message returns zero at once, and the handler's own result is
			// discarded.
			_ui.Post(state => CustomWndProc(hWnd, msg, wParam, lParam), null);
			return IntPtr.Zero;
		}

		/// <summary>
		/// Handle a window message: anything not handled by a subclass goes to the default window procedure
		/// </summary>
		public virtual IntPtr CustomWndProc(IntPtr hWnd, UInt32 msg, IntPtr wParam, IntPtr lParam)
		{
			return DefWindowProcW(hWnd, msg, wParam, lParam);
		}

		/// <summary>
		/// Destroy the window and unregister its class
		/// </summary>
		public void Dispose()
		{
			if (_hWnd != IntPtr.Zero)
			{
				// The window is destroyed while still in the map, so messages sent during
				// DestroyWindow still reach CustomWndProc.
				DestroyWindow(_hWnd);
				lock (_windows)
					_windows.Remove(_hWnd);
				_hWnd = IntPtr.Zero;
				// The hInstance is zero, matching the registration. Unregistering fails while
				// another window of this class still exists, and the result is ignored.
				UnregisterClassW(_className, IntPtr.Zero);
			}
		}
	}
}
