using System.Diagnostics;
using Snarl50;

namespace Snarl.CoreServices
{
	public static class Utility
	{
		// logs what the sysadmin settings lock down; the telemetry says where the settings come from
		public static void StartService(EnvManager env)
		{
			SnarlGlobals.InternalSettings.SettingsUrl = env.Admin.ConfigurationFileUrl;
			SnarlGlobals.InternalSettings.SettingsPath = env.Admin.ConfigurationFilePath;

			foreach (var field in typeof(SysAdminSettingsPack).GetFields())
			{
				object value = field.GetValue(env.Admin);
				// Logs only settings that are in force, meaning a true flag or a non-empty string.
				// For example, HideIcon = false and ConfigurationFilePath = "" are both skipped.
				if (value is bool ? (bool)value : !string.IsNullOrEmpty(value as string))
					Trace.WriteLine(string.Format("  sysadmin: {0} = {1}", field.Name, value));
			}
		}
	}
}
