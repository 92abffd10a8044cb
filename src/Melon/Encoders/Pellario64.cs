/*
 * Converts binary data to and from Pellario64 text and writes decoded data to files, mostly under
 * a snarl subfolder of the temp path. Pellario64 is standard base-64 with '=' padding swapped for
 * '%' and CRLF swapped for '#'. WritePellario64ToFile reverses both swaps before decoding, and the
 * WriteToTempFolder overloads reach it through a path built by GetTempPath.
 */
using System;
using System.IO;
using System.Diagnostics;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Snarl50;
using Snarl50.Objects;

namespace Melon.Encoders
{
	public static class Pellario64
	{
		/// <summary>
		/// Read a file from disk and convert its contents to Pellario64
		/// </summary>
		public static bool ToPellario64(string filename, out string pellario64)
		{
			pellario64 = "";

			var data = File.ReadAllBytes(filename);
			return ToPellario64(data, out pellario64);
		}

		/// <summary>
		/// Convert bytes of data to Pellario64
		/// </summary>
		public static bool ToPellario64(byte[] data, out string pellario64)
		{
			pellario64 = "";

			try
			{
				// Null or empty input ends with false. Empty input leaves the string blank, and
				// null throws inside the try and lands in the catch. For example, bytes {0x01}
				// encode to "AQ==" and come out as "AQ%%".
				if (data.Length > 0)
				{
					pellario64 = System.Convert.ToBase64String(data);
					pellario64 = pellario64.Replace("\r\n", "#");
					pellario64 = pellario64.Replace("=", "%");
				}
				return pellario64 != "";
			}
			catch (Exception ex)
			{
				return false;
			}
		}

		/// <summary>
		/// Write contents to a temp file
		/// </summary>
		/// <param name="binary">binary string to save</param>
		/// <param name="filename">target filename</param>
		/// <param name="extension">extension you want (if any)</param>
		/// <returns>absolute atch to the file</returns>
		public static string WriteBinaryToFile(string binary, string filename, string extension)
		{
			Trace.WriteLine("saving to " + filename);
			var bytes = System.Text.Encoding.ASCII.GetBytes(binary);
			File.WriteAllBytes(filename, bytes);
			return filename;
		}

		public static string WritePellario64ToFile(string pellario64, string path)
		{
			// Undoes both swaps so Convert.FromBase64String sees standard padding: "AQ%%" becomes
			// "AQ==" and decodes back to {0x01}.
			pellario64 = pellario64.Replace("#", "\r\n");
			pellario64 = pellario64.Replace('%', '=');
			var data = System.Convert.FromBase64String(pellario64);

			File.WriteAllBytes(path, data);

			return path;
		}

		public static string GetTempPath()
		{
			// Trims any trailing backslashes and adds exactly one, so callers can append a name
			// without doubling the separator.
			return Path.GetTempPath().TrimEnd('\\') + '\\';
		}

		public static string WriteToTempFolder(string pellario64)
		{
			return WriteToTempFolder(pellario64, "s-" + Guid.NewGuid().ToString() + ".png");
		}

		public static string WriteToTempFolder(string pellario64, string filename)
		{
			// File.WriteAllBytes does not create directories, so the snarl subfolder must already
			// exist.
			return WritePellario64ToFile(pellario64, GetTempPath() + "snarl\\" + filename);
		}

		public static string WriteBase64ToFile(string base64, string filename, string extension)
		{
			base64 = base64.Replace('%', '=');
			var data = Convert.FromBase64String(base64);

			// Filename and extension are joined as given, so the extension needs its own leading
			// dot.
			var path = Path.GetTempPath() + @"snarl\" + filename + extension;
			File.WriteAllBytes(path, data);

			return path;
		}

		public static string StringToBase64(string str)
		{
			return System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(str));
		}

		public static string ToPellario64(byte[] data)
		{
			string result = "";

			if (data.Length > 0)
			{
				result = System.Convert.ToBase64String(data);
				result = result.Replace("\r\n", "#");
				result = result.Replace("=", "%");
			}

			return result;
		}
	}
}
