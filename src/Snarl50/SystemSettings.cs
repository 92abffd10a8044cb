/*
 * Loads the global MasterSettings from the first source that yields parseable JSON: an
 * administrator URL, then an administrator file path, then the user's settings.json, falling back
 * to defaults. Settings from either administrator source are marked read-only; the user file is
 * not. GetSettingsValue reads single values by a dotted name whose prefix picks a section, so Init
 * must run first.
 */
using System;
using Newtonsoft.Json;
using SnarlShared;
using Newtonsoft.Json.Linq;

namespace Snarl50
{
	public static class SystemSettings
	{
		public static void Init()
		{
			// is there a remote source?
			var response = "";
			var done = false;
			if (!string.IsNullOrEmpty(SnarlGlobals.Env.Admin.ConfigurationFileUrl))
			{
				response = Melon.Web.DownloadTextFromUrl(SnarlGlobals.Env.Admin.ConfigurationFileUrl, 5000);
				done = applySettings(response);

				if (done)
				{
					// lock
					SnarlGlobals.InternalSettings.SettingsAreReadOnly = true;
				}
			}

			// is there a configuration folder?
			if (!done)
			{
				if (!string.IsNullOrEmpty(SnarlGlobals.Env.Admin.ConfigurationFilePath))
				{
					// look here
					response = Melon.FilesAndFolders.ReadTextFromPath(SnarlGlobals.Env.Admin.ConfigurationFilePath);
					done = applySettings(response);

					if (done)
					{
						// lock
						SnarlGlobals.InternalSettings.SettingsAreReadOnly = true;
					}
				}
			}

			// load saved settings
			if (!done)
			{
				response = Melon.FilesAndFolders.ReadTextFromPath(SnarlGlobals.GetSettingsPath() + "settings.json");
				done = applySettings(response);
			}

			// failing all that, use internal defaults
			if (SnarlGlobals.MasterSettings == null)
			{
				SnarlGlobals.MasterSettings = new MasterSettingsPack();
			}

		}

		private static bool applySettings(string json)
		{
			var done = false;

			if (!String.IsNullOrEmpty(json))
			{
				try
				{
					SnarlGlobals.MasterSettings = JsonConvert.DeserializeObject<MasterSettingsPack>(json);
					done = true;
				}
				catch (Exception ex)
				{ }
			}

			return done;
		}

		/// <summary>
		/// Dynamically get data from the settings store.
		/// </summary>
		/// <typeparam name="T">Type to return</typeparam>
		/// <param name="name">Setting name</param>
		/// <param name="value">Value to return</param>
		/// <returns>True if found, otherwise false.</returns>
		public static bool GetSettingsValue<T>(string name, out T value)
		{
			value = default(T);
			// Splits at the first dot only: "g.a.b" gives section "g" and property "a.b", looked
			// up as one literal name, not as a nested path.
			var parts = name.Split(new char[] { '.' }, 2);
			if (parts.Length != 2)
				return false;

			var item = getSettingsPack(parts[0]);
			if (item == null)
				return false;

			try
			{
				var json = JObject.FromObject(item);
				var token = json[parts[1]];
				value = token.Value<T>();

				// For value types this is always true, so a stored 0 or false still counts as
				// found.
				return value != null;
			}
			catch (Exception ex)
			{
				return false;
			}
		}

		private static object getSettingsPack(string name)
		{
			// Any key other than these four letters returns null, which GetSettingsValue reports
			// as not found.
			switch (name)
			{
				case "d":
					return SnarlGlobals.MasterSettings.Config.Display;
				case "g":
					return SnarlGlobals.MasterSettings.Config.General;
				case "n":
					return SnarlGlobals.MasterSettings.Config.Network;
				case "p":
					return SnarlGlobals.MasterSettings.Config.Presence;
			}

			return null;
		}
	}
}
