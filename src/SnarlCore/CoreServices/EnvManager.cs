using System;
using System.Diagnostics;
using Newtonsoft.Json;

namespace Snarl.CoreServices
{
	/// <summary>
	/// The environment Snarl runs in as set by the system administrator: the sysadmin
	/// settings are read from etc\sysadmin.json in the program folder; without that
	/// file (or if it can't be read) nothing is locked down
	/// </summary>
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
				Trace.WriteLine("EnvManager: couldn't read " + path + ": " + ex.Message);
			}
		}
	}
}
