namespace Snarl.CoreServices
{
	/// <summary>
	/// Plain public fields, so Json.NET fills them by name, and any field the file leaves out keeps
	/// its default. StartService reads them by reflection, so only bool and string fields are
	/// logged.
	/// </summary>
	public class SysAdminSettingsPack
	{
		// admin pages and links not shown
		public bool HideAppsPage = false;
		public bool HideRulesPage = false;
		public bool HidePluginsPage = false;
		public bool HideNetworkPage = false;
		public bool HideSecurityPage = false;

		// no tray icon
		public bool HideIcon = false;

		// actions not offered
		public bool InhibitDeletingRegistrations = false;
		public bool InhibitAddingNetworkItems = false;
		public bool InhibitDeletingNetworkItems = false;
		public bool InhibitConsole = false;
		public bool InhibitMenu = false;
		public bool InhibitPrefs = false;
		public bool InhibitQuit = false;

		// where Snarl's own settings come from instead of the user's settings.json
		public string ConfigurationFileUrl = "";
		public string ConfigurationFilePath = "";
	}
}
