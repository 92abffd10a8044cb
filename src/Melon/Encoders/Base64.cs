using System;
using System.IO;
using Snarl50;
using Newtonsoft.Json.Linq;

namespace Melon.Encoders
{
	public static class Base64
	{
		/// <summary>
		/// Writes the supplied base-64 encoded data to a temporary file
		/// </summary>
		/// <param name="base64">The base64 encoded data</param>
		/// <returns>Absolute path to the written file, or an empty string</returns>
		public static string WriteToTempFolder(string base64)
		{
			var file = string.Empty;

			try
			{
				var binary = Convert.FromBase64String(base64);

				var folder = Path.GetTempPath().TrimEnd('\\');
				file = folder + "\\s-" + Guid.NewGuid().ToString() + ".b64";

				File.WriteAllBytes(file, binary);
			}
			catch (Exception ex)
			{}

			return file;
		}
	}
}
