using System;
using System.Collections.Generic;

namespace Snarl50
{
	/// <summary>
	/// Every member has a do-nothing default, so a subclass overrides only the hooks it needs.
	/// </summary>
	public abstract class Extension
	{
		/// <summary>
		/// Initialise the extension.
		/// </summary>
		/// <param name="extensionInfo">Extension information record to populate with data about the extension</param>
		public virtual void Initialise(ExtensionInfo extensionInfo)
		{
		}

		/// <summary>
		/// Tidy up the extension in preparation for shut down.
		/// </summary>
		public virtual void Tidyup()
		{
		}

		/// <summary>
		/// Open the extension.  Anything that needs to be set up for an extension to operate should be done here,
		/// and return true if setup was successful.
		/// </summary>
		/// <returns>True if successful, false otherwise</returns>
		public virtual bool Open()
		{
			// Default reports failure, so an extension that doesn't override Open is treated as
			// not set up.
			return false;
		}

		/// <summary>
		/// Release any resources allocated by the Open routine, etc.
		/// </summary>
		public virtual void Close()
		{
		}

		/// <summary>
		/// Returns any "last error"
		/// </summary>
		public virtual string LastError => "";


		/// <summary>
		/// Get any specific custom menu entries for this extension
		/// </summary>
		public virtual List<AddOnMenuItem> Menu => null;

		/// <summary>
		/// Called periodically
		/// </summary>
		public virtual void Pulse()
		{
		}

		/// <summary>
		/// Called when the user has decided to show the extension's configuration window.
		/// If your extension has no such window, don't implement this function.
		/// </summary>
		public virtual void ShowConfig()
		{
		}

		/// <summary>
		/// Called when a webpage request is received for this extension
		/// </summary>
		/// <param name="request">Object containing information about the request</param>
		/// <returns>The HTML/script etc. to send as a response</returns>
		public virtual HtmlContent HandleWebAdminRequest(WebAdminRequest request)
		{
			// Unless overridden, every web admin request is answered with a 404 status.
			return new HtmlContent(404);
		}
		
		/// <summary>
		/// Called in response to a process being launched with a qualifying command line argument
		/// </summary>
		/// <param name="argv">An array of strings consisting of the currently defined argv fields starting with argv[0]</param>
		/// <param name="stdOut">An StdOut object you can use to write the commandline response</param>
		/// <remarks>
		/// argv may be empty.
		/// </remarks>
		public virtual void ArgsReceived(string[] argv, StdOut stdOut)
		{
		}

		/// <summary>
		/// Called once, when all extensions have been queried in the Init step
		/// </summary>
		public virtual void ReadyToRun()
		{
		}
		
		/// <summary>
		/// Called when the extension's settings have changed
		/// </summary>
		public virtual void SettingsUpdated()
		{
		}

		/// <summary>
		/// Protected, so only subclasses can create instances.
		/// </summary>
		protected Extension(){}

    public class ExtensionSetting
    {
      public ExtensionSettingType Type;
      /// <summary>
      /// Chains to the full constructor with Data set to an empty string.
      /// </summary>
      public ExtensionSetting(ExtensionSettingType type, string name, string label, string hint, string defaultValue) : this(type, name, label, hint, defaultValue, "") { }
      public string Name = "";
      public string Label = "";
      public string Hint = "";
      public string Data = "";
      public string DefaultValue = "";

      /// <summary>
      /// Values are stored exactly as passed; nothing is checked, so null may come through.
      /// </summary>
      public ExtensionSetting(ExtensionSettingType type, string name, string label, string hint, string defaultValue, string data)
      {
        Type = type;
        Name = name;
        Label = label;
        Hint = hint;
        Data = data;
        DefaultValue = defaultValue;
      }
    }

    /// <summary>
    /// Tells the configuration side which kind of input a setting uses.
    /// </summary>
    public enum ExtensionSettingType
    {
      Text,
      Number,
      Password,
      List,
      Checkbox
    }
	}
}
