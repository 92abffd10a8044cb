using System;
using System.Collections.Generic;

// COMMON INTERFACE FOR ALL SNARL SERVICES
// This provides the interface used to communicate between Snarl and
// the various service/plugin libraries.

namespace syvodex.Snarl.libServices
{
	///
	/// Container for a schene information.  Contains the name, id and, optionally,
	/// the command to be send back to the service on target_scheme= response.
	///
	public sealed class Scheme
	{
		public string Id		= "";
		public string Name		= "";
		public string Action	= "";

		/// <summary>
		/// Action becomes an empty string, not null, when no action is given.
		/// </summary>
		public Scheme( string id, string name ) : this( id, name, "" ) { }
		public Scheme( string id, string name, string action )
		{
			Id		= id;
			Name	= name;
			Action	= action;
		}
	}

	//---------------------------------------------------------------------------------------

	///
	/// Used to pass request details for ServicePlugin.HandleWebAdminRequest().
	///
	public sealed class WebAdminRequest
	{
		/// The command string from a server request?command
		public string Command = "";
		/// <summary>
		/// Starts empty rather than null, so lookups can run without a null check.
		/// </summary>
		public Dictionary<string, string> Params = new Dictionary<string,string>();

		public WebAdminRequest() { }
	}

	//---------------------------------------------------------------------------------------

	///
	/// Used to pass response details for ServicePlugin.HandleWebAdminRequest().
	///
	public sealed class WebAdminReply
	{
		public string Body			= "";
		public string RedirectURL	= ""; // if present, we'll issue a 301 header
		/// <summary>
		/// Defaults to 404, so a reply returned without setting a status reports not found.
		/// </summary>
		public int StatusCode		= 404; // ignored if RedirectURL is present
		public WebAdminReply() { }
	}

	//---------------------------------------------------------------------------------------

	///
	/// Details specific to a plugin/service harness.
	///
	public sealed class ServiceInfo
	{
		string			_name;
		string			_description;
		string			_iconPath;
		DateTime		_buildDate;
		double			_version;
		string			_copyright;
		string			_supportURL;
		string			_supportEmail;
		/// <summary>
		/// Held here, apart from Service.Schemes; this list starts empty and callers may add to it.
		/// </summary>
		public List<Scheme> Schemes = new List<Scheme>();

		//---------------------------------------------------------------------------------------

		public string Name { get { return _name; } set { _name = value; } }
		public string Description { get { return _description; } set { _description = value; } }
		public string IconPath { get { return _iconPath; } set { _iconPath = value; } }
		public DateTime BuildDate { get { return _buildDate; } set { _buildDate = value; } }
		public string Copyright { get { return _copyright; } set { _copyright = value; } }
		public string SupportURL { get { return _supportURL; } set { _supportURL = value; } }
		public string SupportEmail { get { return _supportEmail; } set { _supportEmail = value; } }
		public double Version { get { return _version; } set { _version = value; } }

		//---------------------------------------------------------------------------------------

		public void ShowNotification( string title, string text )
		{
		}

	}

	//---------------------------------------------------------------------------------------

	/// Abstract class that expects to be derived from and used to provide services with
	/// generic necessities.
	public abstract class Service
	{
		/// <summary>
		/// Returns false unless overridden, so a derived service must override this to report
		/// successful initialisation.
		/// </summary>
		public virtual bool Initialise( ServiceInfo serviceInfo ) { return false; }
		public virtual void TidyUp() { }

		// called when unflagged or at start of session to allow clean re-initialisation
		public virtual void Open() { }
		public virtual void Close() { }

		/// <summary>
		/// Returns -1 for any service that doesn't override Send.
		/// </summary>
		public virtual int Send( object notificationContent, Scheme scheme ) { return -1; }

		/// <summary>
		/// The default reply has an empty body and status 404, so requests a service doesn't handle
		/// come back as not found.
		/// </summary>
		public virtual WebAdminReply HandleWebAdminRequest( WebAdminRequest request ) { return new WebAdminReply(); }

		/// <summary>
		/// Builds a new empty list on every read, so items added to the returned list are not kept.
		/// </summary>
		public virtual List<Scheme> Schemes { get { return new List<Scheme>(); } }
	}
}
