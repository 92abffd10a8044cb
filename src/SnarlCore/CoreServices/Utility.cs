using System.Diagnostics;
using Snarl50;

namespace Snarl.CoreServices
{
	public static class Utility
	{
		/// <summary>
		/// Put the environment in force: log what the sysadmin settings lock down and
		/// publish where Snarl's settings are to come from in the telemetry
		/// </summary>
		public static void StartService(EnvManager env)
		{
			SnarlGlobals.InternalSettings.SettingsUrl = env.Admin.ConfigurationFileUrl;
			SnarlGlobals.InternalSettings.SettingsPath = env.Admin.ConfigurationFilePath;

			foreach (var field in typeof(SysAdminSettingsPack).GetFields())
			{
				object value = field.GetValue(env.Admin);
				if (value is bool ? (bool)value : !string.IsNullOrEmpty(value as string))
					Trace.WriteLine(string.Format("  sysadmin: {0} = {1}", field.Name, value));
			}
		}
	}
}
