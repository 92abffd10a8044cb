using System.Net.Sockets;
using Snarl50;
using syvodex.libSnarl;

namespace Snarl50
{
	/// <summary>
	/// An object which holds the paramaters of a network listening instance
	/// </summary>
	internal class ListenerSettings
	{
		public int Port = 0;
		public string Name = "";
		private string _password = "";
		public bool RequirePassword = false;
		public string Protocol = "";
		public bool AllowForwards = true;
		public bool AllowSubscriptions = true;

		/// <summary>
		/// The password is stored as given; setting it does not change RequirePassword, which must
		/// be set separately.
		/// </summary>
		public string Password
		{
			get
			{
				return _password;
			}
			set
			{
				_password = value;
			}
		}
	}
}
