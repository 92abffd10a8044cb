using System;

using Melon;

using Snarl.CoreServices;

namespace Snarl50
{
	/// <summary>
	/// Public telemetry data accessed via Interface (i.e. up time)
	/// </summary>
	public class PublicTelemetry
	{
		/// <summary>
		/// Set when the instance is constructed, so uptime counts from then rather than from
		/// process start.
		/// </summary>
		public DateTime BootTime = DateTime.Now;

		public TimeSpan SnarlUptime
		{
			// Uses local time, so a clock or daylight-saving change shifts the reported uptime.
			get { return (DateTime.Now - BootTime); }
		}

		public double SnarlUpTimeMinutes
		{
			get { return (DateTime.Now - BootTime).TotalMinutes; }
		}

		public double MinutesIdle
		{
			get { return Win32.IdleTime.TotalMinutes; }
		}

		public string SettingsUrl = "";
		public string SettingsPath = "";


		// Image to show when there's no app icon
		public string AnonymousAppIconPath = "";

		// Image to show when app icon exists but can't be loaded
		public string UnknownAppIconPath = "";


		public bool SettingsLoadedOk;
		public bool SettingsAreReadOnly;
	}
}
