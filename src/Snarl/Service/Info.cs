using System;
using System.Drawing;
using Melon;


namespace Snarl.Service
{
	/**
	 * A Service may optionally override the default properties which appear in 
	 * Snarl's Apps configuration panel and which are served via SnarlInterface 
	 * queries.
	 * 
	 * To do this, override the .Info property in your bridge class, and return 
	 * an instance of Service.Info.
	 */
	public class Info
	{
		public string Name { get; set; }
		public string Description { get; set; }
		public string Copyright { get; set; }
		public string VendorUrl { get; set; }
		public string SupportEmail { get; set; }
		public string ConfigurationUrl { get; set; }
		public Bitmap Icon { get; set; }

		/// <summary>
		/// Virtual, unlike the other properties, so a subclass can compute Flags instead of storing
		/// them.
		/// </summary>
		public virtual Flags Flags { get; set; }
		/// <summary>
		/// Kept apart from Release and never derived from it.
		/// </summary>
		public DateTime BuildDate { get; set; }
		public Version Release { get; set; }
	}
}
