using System;
using syvodex.libSnarl;

namespace libSNP31X
{
	/// <summary>
	/// Helper functions for SNP/3.1
	/// </summary>
	public static class SNP31X
	{
		/// <summary>
		/// Takes a string that may contain commands in it and converts any CR and LF characters to an internal ¬ sign. This
		/// is used to avoid swallowed blank lines during text processing.
		/// </summary>
		/// <param name="stringToSwizle"></param>
		/// <returns></returns>
		public static string SwizleCRLFs(string stringToSwizle)
		{
			// CR and LF each become one ¬, so "\r\n" becomes two signs and the length does not
			// change.
			return stringToSwizle.Replace('\r', '¬').Replace('\n', '¬');
		}

		/// <summary>
		/// Returns TRUE if the passed string matches a valid action in SNP/3.1
		/// </summary>
		/// <param name="action"></param>
		/// <returns></returns>
		public static bool IsValidAction(string action)
		{
			// Matching is case-sensitive, so "notify" is rejected.
			switch(action)
			{
				case "NOTIFY":
				case "REGISTER":
				case "FORWARD":
				case "SUBSCRIBE":
				case "UNSUBSCRIBE":
				case "SUCCESS":
				case "FAILED":
				case "GOODBYE":
					return true;
			}
			return false;
		}

		/// <summary>
		/// Returns TRUE if the passed string matches a valid action which occurs in the _first line_ of an SNP/3.1
		/// client request.
		/// </summary>
		/// <param name="action"></param>
		/// <returns></returns>
		public static bool IsRequest(string action)
		{
			// SUCCESS, FAILED and GOODBYE pass IsValidAction but are not requests.
			switch (action)
			{
				case "REGISTER":
				case "NOTIFY":
				case "FORWARD":
				case "SUBSCRIBE":
				case "UNSUBSCRIBE":
					return true;
			}
			return false;
		}
	}
}
