using Snarl;


namespace Snarl.Service
{
	/// <summary>
	/// The Bridge is a class which enables scripts or programs written 
	/// using the Snarl API to be pulled in and wrapped by the Snarl "proxy"
	/// so that when the script or program is run, it gains immediate access
	/// to Snarl and its subsystems without having to interface to Snarl itself.
	/// 
	/// To create a Service for a .NET app or script, start a new project, add a
	/// reference to both Snarl.exe and Snarl.CoreServices.dll and then declare a 
	/// class inherited from Bridge (i.e. public MyClass : Bridge).
	/// </summary>
	public abstract class Bridge
	{
		/// <summary>
		/// Called by Snarl when your service is added
		/// </summary>
		virtual public Service.Info Info
		{
			// The base returns null; a service overrides this to supply its own Service.Info.
			get { return null; }
		}

		/// <summary>
		/// The base discards the text.
		/// </summary>
		virtual public void Print(string text)
		{
		}

		virtual public bool DoSnarlNotification(string title, string text, string icon, string callback)
		{
			// The base posts nothing and always returns false, so an override must do the posting
			// itself.
			return false;
		}
	}
}
