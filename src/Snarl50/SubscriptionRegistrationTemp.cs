/*
 * Registration built from a request, always with the Computer type.
 */
using Snarl50.Objects;

namespace Snarl50
{
	public class SubscriptionRegistrationTemp : Registration
	{
		public SubscriptionRegistrationTemp(Request request)
			: base(RegistrationTypes.Computer, request)
		{ }
	}
}
