using System;

namespace Snarl50
{
	/// <summary>
	/// Base for services. Every member has a default, so a subclass overrides only what it needs;
	/// Name stays empty unless overridden.
	/// </summary>
	public abstract class CoreService
	{
		/// <summary>
		///     Returns the service name. Defaults to an empty string - must be overridden.
		/// </summary>
		public virtual string Name
		{
			get
			{
				return "";
			}
		}

		/// <summary>
		///     Starts the service.
		/// </summary>
		/// <returns>
		///     Current status code; 0 for 'all ok'.
		/// </returns>
		public virtual int Start()
		{
			// The default reports 0 ('all ok') without doing any work.
			return 0;
		}

		/// <summary>
		///     Stops the service.
		/// </summary>
		public virtual void Stop()
		{
		}

		/// <summary>
		///     Returns the service version.
		/// </summary>
		public virtual Version Version
		{
			get
			{
				// 0.0.0 is what a service reports when it does not override Version.
				return new Version(0, 0, 0);
			}
		}

		/// <summary>
		///     Returns a description of the reason for the most recent failure.
		/// </summary>
		public virtual string FailureDescription
		{
			get
			{
				return "";
			}
		}
	}
}
