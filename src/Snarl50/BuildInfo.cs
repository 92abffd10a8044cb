using System;

namespace Snarl50
{
	public class BuildInfo
	{
		private Version _v;

		public BuildInfo(Version v)
		{
			_v = v;
		}

		public string Number
		{
			get { return string.Format("{0}.{1}.{2}", _v.Major, _v.Minor, _v.Build); }
		}

		public int Identifier
		{
			get { return _v.Revision; }
		}

		public Version Version
		{
			get { return _v; }
		}
	}
}
