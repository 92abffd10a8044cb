using System.Text;
using syvodex.libSnarl;

namespace libSNP31X
{
	/// <summary>
	/// An object which constructs a SNP GOODBYE response
	/// </summary>
	public class SNP31GoodbyeResponse
	{
		private string _uid = "";

		/// <summary>
		/// Builds a GOODBYE response
		/// </summary>
		/// <param name="uid"></param>
		public SNP31GoodbyeResponse(string uid)
		{
			_uid = uid;
		}

		/// <summary>
		/// Returns the constructed response as a request-to-send string
		/// </summary>
		public override string ToString()
		{
			StringBuilder response = new StringBuilder();
			response.Append("SNP/3.1 GOODBYE" + "\r\n");
			// The uid line is left out only when uid is exactly empty. Every response ends with
			// END, and every line ends with CRLF.
			if (_uid != "") response.AppendFormat("uid: {0}\r\n", _uid);
			response.Append("END\r\n");
			return response.ToString();
		}

	}
}
