/*
 * Application registration whose constructors forward to Registration; only the request-based one
 * lets callers pick another registration type.
 */
using Snarl50.Objects;

namespace Snarl50
{
	public class App : Registration
	{
		public App(OxideRegistrationContent content, RegistrationMetadata meta)
			: base(RegistrationTypes.Application, content, meta)
		{
		}

		public App(Request request, RegistrationTypes type = RegistrationTypes.Application)
			: base(type, request)
		{ }

		public App(SnarlShared.AppSettingsPack settingsPack)
			: base(settingsPack)
		{ }
	}
}
