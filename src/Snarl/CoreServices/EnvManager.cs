/*
 * Loads the sysadmin lock-down settings from etc\sysadmin.json beside the program. If the file is
 * empty or unreadable, or holds bad JSON or the literal null, Admin stays an all-default pack.
 */
using System;
using System.Diagnostics;
using Newtonsoft.Json;

namespace Snarl.CoreServices
{
	// sysadmin settings from etc\sysadmin.json in the program folder; without it nothing is locked down
	public class EnvManager
	{
		public SysAdminSettingsPack Admin = new SysAdminSettingsPack();

		public EnvManager()
		{
			string path = Melon.FilesAndFolders.GetCurrentDirectory() + "etc\\sysadmin.json";
			string json = Melon.FilesAndFolders.ReadTextFromPath(path);
			if (String.IsNullOrEmpty(json))
				return;

			try
			{
				SysAdminSettingsPack admin = JsonConvert.DeserializeObject<SysAdminSettingsPack>(json);
				if (admin != null)
					Admin = admin;
			}
			catch (Exception ex)
			{
				// The error is only logged, and Admin keeps its defaults.
				Trace.WriteLine("EnvManager: couldn't read " + path + ": " + ex.Message);
			}
		}
	}
}
