/*
 * Holds an extension's descriptive metadata and sends requests to Snarl on that extension's
 * behalf. Each request method builds a Request named after a Snarl command and adds the
 * extension's AppId as "app-sig" along with the password. It then passes the request to
 * SnarlGlobals.DoRequest and returns the legacy status code from the result. The shorter AddEvent
 * and ShowNotification overloads fill in default values and end in the fullest overload.
 * ReadSetting looks up values in the custom settings of the LoadedExtension given to the
 * constructor.
 */
using System;
using System.Drawing;
using System.Collections.Generic;

namespace Snarl50
{
	public class ExtensionInfo
	{
		public string Author;
		public string Copyright;
		public DateTime Date;
		public string Description;
		public ExtensionFlags Flags;
		public string IconPath;
		public string Name;
		public Version VersionInfo;
		public string SupportContact;
		public string SupportURL;
		public Dictionary<string, string> ExtendedData;
		public string AppId;
		public List<Snarl50.Objects.OxideEventContent> Events;
		public Image MenuIcon;
		public List<Extension.ExtensionSetting> Settings;
		/// <summary>
		/// The extension this info describes; ReadSetting reads from its CustomSettings, so it must
		/// be non-null before ReadSetting is called.
		/// </summary>
		private LoadedExtension _extension;
        /// <summary>
        /// Sent as "password" with every request this class builds.
        /// </summary>
        private string Password = "";

		public ExtensionInfo(LoadedExtension extension)
		{
			_extension = extension;
		}

		/// <summary>
		/// True only when Name, IconPath and AppId are all non-null and non-empty; for example, an
		/// extension with a name and AppId but no icon path returns false.
		/// </summary>
		internal bool HasMinimumInfo
		{
			get
			{
				return !string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(IconPath) &&
					!string.IsNullOrEmpty(AppId);
			}
		}

		#region Updating Snarl

        /// <summary>
        /// Convenience overload that passes enabled as true and no defaults.
        /// </summary>
        public SnarlSupport.SnarlStatusCodes AddEvent(string id, string name, string action)
        {
            return AddEvent(id, name, action, true, null);
        }

        public SnarlSupport.SnarlStatusCodes AddEvent(string id, string name, string action, bool enabled)
        {
            return AddEvent(id, name, action, enabled, null);
        }

		/// <summary>
		/// Builds an "addclass" request. Only the "title", "text" and "icon" keys of defaults are
		/// copied into it, and any other key is ignored; a null defaults map adds none of them.
		/// </summary>
		public SnarlSupport.SnarlStatusCodes AddEvent(string id, string name, string action, bool enabled, Dictionary<string, string> defaults)
		{
			Request request = new Request("addclass");

			request.Add("app-sig", AppId);
            request.Add("password", this.Password);
			request.Add("id", id);
			request.Add("name", name);
			request.Add("action", action);

			// Check to see if there are any other things we can add

			if (defaults != null)
			{
				if (defaults.ContainsKey("title"))
					request.Add("title", defaults["title"]);

				if (defaults.ContainsKey("text"))
					request.Add("text", defaults["text"]);

				if (defaults.ContainsKey("icon"))
					request.Add("icon", defaults["icon"]);
			}

			return SnarlGlobals.DoRequest(request).LegacyResultAsStatusCode;
		}

        /// <summary>
        /// Sends "remclass" to remove the event class with this id from the extension's
        /// registration.
        /// </summary>
        public SnarlSupport.SnarlStatusCodes DeleteEvent(string id)
        {
            Request request = new Request("remclass");

            request.Add("app-sig", AppId);
            request.Add("password", this.Password);
            request.Add("id", id);

            return SnarlGlobals.DoRequest(request).LegacyResultAsStatusCode;
        }

		/// <summary>
		/// Sets value to an empty string before the lookup so the out parameter is defined even
		/// when the name is missing, in which case the method returns false.
		/// </summary>
		public bool ReadSetting(string name, out string value)
		{
			value = "";

			bool found = _extension.CustomSettings.ContainsKey(name);

			if (found)
				value = _extension.CustomSettings[name];

			return found;
		}

		#endregion

		#region Notifications

        /// <summary>
        /// The shorter overloads pass empty strings for unset text, 0 for priority and sensitivity,
        /// and null for the maps, so those fields are skipped or sent empty by the full overload.
        /// </summary>
        public SnarlSupport.SnarlStatusCodes ShowNotification(string eventId, string title, string text)
        {
            return ShowNotification(eventId, title, text, "", "", "", 0, 0, "", null);
        }

        public SnarlSupport.SnarlStatusCodes ShowNotification(string eventId, string title, string text, string icon)
        {
            return ShowNotification(eventId, title, text, icon, "", "", 0, 0, "", null);
        }

        public SnarlSupport.SnarlStatusCodes ShowNotification(string eventId, string title, string text, string icon, string uid)
        {
            return ShowNotification(eventId, title, text, icon, uid, "", 0, 0, "", null);
        }

        public SnarlSupport.SnarlStatusCodes ShowNotification(string eventId, string title, string text, string icon, string uid, Dictionary<string, string> data)
        {
            return ShowNotification(eventId, title, text, icon, uid, "", 0, 0, "", data);
        }

        public SnarlSupport.SnarlStatusCodes ShowNotification(string eventId, string title, string text, string icon, string uid, Dictionary<string, string> data, Dictionary<string, string> xHeaders)
        {
            return ShowNotification(eventId, title, text, icon, uid, "", 0, 0, "", data, xHeaders);
        }

        public SnarlSupport.SnarlStatusCodes ShowNotification(string eventId, string title, string text, string icon, string uid, string callback)
        {
            return ShowNotification(eventId, title, text, icon, uid, callback, 0, 0, "", null);
        }

        public SnarlSupport.SnarlStatusCodes ShowNotification(string eventId, string title, string text, string icon, string uid, string callback, int priority, int sensitivity, string replaceUid, Dictionary<string, string> data)
        {
            return ShowNotification(eventId, title, text, icon, uid, callback, priority, sensitivity, replaceUid, data, null);
        }

        /// <summary>
        /// Builds a "notify" request from all fields. Priority is sent only when it is non-zero, so
        /// negative values go through. Sensitivity is sent only when it is positive. Each data
        /// entry is prefixed with "data-" and each extra header with "x-", so a data key "url" is
        /// sent as "data-url".
        /// </summary>
        public SnarlSupport.SnarlStatusCodes ShowNotification(string eventId, string title, string text, string icon, string uid, string callback, int priority, int sensitivity, string replaceUid, Dictionary<string, string> data, Dictionary<string, string> xHeaders)
		{
			Request request = new Request("notify");

			request.Add("app-sig", AppId);
            request.Add("password", this.Password);
			request.Add("event-id", eventId);
			request.Add("title", title);
			request.Add("text", text);
			// An empty or null icon falls back to the extension's own IconPath.
			if (string.IsNullOrEmpty(icon))
				icon = IconPath;
			request.Add("icon", icon);
			request.Add("uid", uid);
			request.Add("callback", callback);
			if (priority != 0)
				request.Add("priority", priority.ToString());
			if (sensitivity > 0)
				request.Add("sensitivity", sensitivity.ToString());
			request.Add("replace-uid", replaceUid);

			if (data != null)
				foreach (var item in data)
					request.Add("data-" + item.Key, item.Value);

			if (xHeaders != null)
				foreach (var item in xHeaders)
					request.Add("x-" + item.Key, item.Value);

            return SnarlGlobals.DoRequest(request).LegacyResultAsStatusCode;
		}

        /// <summary>
        /// Sends "hide" for the notification with this uid.
        /// </summary>
        public SnarlSupport.SnarlStatusCodes HideNotification(string uid)
        {
            Request request = new Request("hide");

            request.Add("app-sig", AppId);
            request.Add("password", this.Password);
            request.Add("uid", uid);

            return SnarlGlobals.DoRequest(request).LegacyResultAsStatusCode;
        }
		#endregion
	}
}
