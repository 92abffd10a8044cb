/*
 * Pairs a status code with a hint string; a default instance reports NotImplemented with an empty
 * hint.
 */
using SnarlSupport;

namespace Snarl50
{
	public class ProcessedRequest
	{
		public SnarlStatusCodes Result = SnarlStatusCodes.NotImplemented;
		public string Hint = "";

		public ProcessedRequest()
		{
		}

		public ProcessedRequest(SnarlStatusCodes result)
			: this(result, "")
		{
		}

		public ProcessedRequest(SnarlStatusCodes result, string hint)
		{
			Result = result;
			Hint = hint;
		}
	}
}
