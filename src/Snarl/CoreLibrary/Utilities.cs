/*
 * Reports whether the process was launched from an executable path ending in vshost.exe, compared
 * case-insensitively.
 */
using System;

namespace Snarl.CoreLibrary
{
	public static class Utilities
	{
		public static bool IsInVisualStudio
		{
			get
			{
				bool inside = false;

				string[] args = Environment.GetCommandLineArgs();
				if (args != null && args.Length > 0)
				{
					string path = args[0].ToLower();
					inside = path.EndsWith("vshost.exe");
				}
				return inside;
			}
		}
	}
}
