using System.Collections.Generic;

namespace Snarl50.Extensions
{
	public static class STGlobals
	{
		public static string EXTENSION_SIGNATURE { get { return "net.syvodex.extension.scheduled_tasks"; } }
		public static string EXTENSION_PASSWORD { get { return ""; } }	// as Snarl registers the extension, and as ExtensionInfo notifies

		/// <summary>
		/// This is shared static state with no synchronisation.
		/// </summary>
		public static Dictionary<string, string> AccessoryTypes = new Dictionary<string, string>();
	}
}
