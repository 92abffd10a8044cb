// Stand-in for System.Windows.Input.Keyboard (PresentationCore.dll) and Key (WindowsBase.dll),
// which Mono doesn't have.  IsKeyDown answers from the real key state of the X display
// (XQueryKeymap); with no display (or no libX11) every key is up.

using System;
using System.Runtime.InteropServices;

namespace System.Windows.Input
{
	// WPF numbering
	public enum Key
	{
		Escape = 13,
		M = 56,
	}

	public static class Keyboard
	{
		[DllImport("libX11.so.6")]
		private static extern IntPtr XOpenDisplay(string display);

		[DllImport("libX11.so.6")]
		private static extern int XQueryKeymap(IntPtr display, byte[] keys);

		[DllImport("libX11.so.6")]
		private static extern byte XKeysymToKeycode(IntPtr display, UIntPtr keysym);

		private static readonly object _lock = new object();
		private static IntPtr _display = IntPtr.Zero;
		private static bool _noX11;

		public static bool IsKeyDown(Key key)
		{
			lock (_lock)
			{
				if (_noX11 || !open())
					return false;

				byte code = XKeysymToKeycode(_display, (UIntPtr)keysym(key));
				if (code == 0)
					return false;

				byte[] keys = new byte[32];
				XQueryKeymap(_display, keys);
				return (keys[code / 8] & (1 << (code % 8))) != 0;
			}
		}

		private static bool open()
		{
			if (_display != IntPtr.Zero)
				return true;
			if (String.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
				return false;
			try
			{
				_display = XOpenDisplay(null);
			}
			catch (DllNotFoundException)
			{
				_noX11 = true;
			}
			catch (EntryPointNotFoundException)
			{
				_noX11 = true;
			}
			return _display != IntPtr.Zero;
		}

		// X keysym of a key
		private static uint keysym(Key key)
		{
			switch (key)
			{
				case Key.Escape:
					return 0xff1b;	// XK_Escape
				case Key.M:
					return 0x006d;	// XK_m
			}
			return 0;
		}
	}
}
