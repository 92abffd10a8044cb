using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Collections.Generic;

namespace Snarl50
{
	/// <summary>
	/// An object to access an .ini file with a minimum of fuss 
	/// </summary>
	public class IniFile
	{
		private string _path = "";

		/// <summary>
		/// Load the specified INI file for access
		/// </summary>
		/// <param name="iniPath"></param>
		public IniFile(string iniPath)
		{
			// A null or empty path leaves _path as "", and every later call passes that to the
			// API.
			if (!String.IsNullOrEmpty(iniPath))
			{
				FileInfo fi = new FileInfo(iniPath);
				// Relative paths are resolved against the current directory once, here, not on
				// each call.
				_path = fi.FullName;
			}
		}

		/// <summary>
		/// Returns the full path and filename of the loaded INI file
		/// </summary>
		public string Path
		{
			get
			{
				return _path;
			}
		}

		/// <summary>
		/// Returns true if the INI file exists
		/// </summary>
		public bool FileExists
		{
			get
			{
				return File.Exists(_path);
			}
		}

		/// <summary>
		/// Synonym for FileExists()
		/// </summary>
		public bool Exists
		{
			get
			{
				return this.FileExists;
			}
		}

		/// <summary>
		/// Return an entry object for the named section within the INI file
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public INISection Section(string name)
		{
			return new INISection(this, name);
		}

		/// <summary>
		/// Return a list of the sections held in the INI file
		/// </summary>
		/// <returns></returns>
		public List<string> GetSections()
		{
			// Capacity is fixed at 10240 bytes; section lists longer than that come back cut
			// short.
			byte[] pReturnedString = new byte[10240];

			GetSectionNamesList(pReturnedString, pReturnedString.Length, _path);

			//	Decode to a List of strings
			string decode = System.Text.Encoding.Default.GetString(pReturnedString);

			List<string> strings = new List<string>();

			// The buffer holds names separated by single nulls, followed by zeros to its end;
			// dropping empty pieces removes both the terminator and the unused tail.
			foreach (string section in decode.Split(new char[] { '\0' }))
			{
				if (section != string.Empty) strings.Add(section);
			}
			return strings;
		}

		/// <summary>
		/// Returns a dictionary object of all of the key=value pairs within the requested section of the INI file
		/// </summary>
		/// <param name="sectionName"></param>
		/// <returns></returns>
		public Dictionary<string, string> GetSectionContent(string sectionName)
		{
			// 20480 bytes are shared by all "key=value" lines of the section together.
			byte[] pReturnedString = new byte[20480];

			GetPrivateProfileSection(sectionName, pReturnedString, pReturnedString.Length, _path);

			//	Decode to a Dictionary of strings objects
			string decode = System.Text.Encoding.Default.GetString(pReturnedString);

			Dictionary<string, string> strings = new Dictionary<string, string>();

			int sep;
			foreach (string content in decode.Split(new char[] { '\0' }))
			{
				if (content != string.Empty)
				{
					// Splits at the first '=', so "a=b=c" gives key "a" and value "b=c"; a line
					// with no '=' becomes a key with an empty value.
					sep = content.IndexOf('=');
					if (sep > -1)
					{
						// Dictionary.Add throws ArgumentException if the same key appears twice in
						// the section.
						strings.Add(content.Substring(0, sep), content.Substring(sep + 1));
					}
					else strings.Add(content, "");
				}
			}
			return strings;
		}

		/// <summary>
		/// Read a key from the requested section of the INI file
		/// </summary>
		/// <param name="Key"></param>
		/// <param name="Section"></param>
		/// <returns></returns>
		public string Read(string Key, string Section)
		{
			StringBuilder RetVal = new StringBuilder(4096);
			// Values hold up to 4096 characters; a missing key or section yields the "" default.
			GetPrivateProfileString(Section, Key, "", RetVal, 4096, _path);
			return RetVal.ToString();
		}

		/// <summary>
		/// Write a new key to the INI file
		/// </summary>
		/// <param name="Key"></param>
		/// <param name="Value"></param>
		/// <param name="Section"></param>
		public void Write(string Key, string Value, string Section)
		{
			WritePrivateProfileString(Section, Key, Value, _path);
		}

		/// <summary>
		/// Removes an existing key from the specified section of the INI file
		/// </summary>
		/// <param name="Key"></param>
		/// <param name="Section"></param>
		public void DeleteKey(string Key, string Section)
		{
			// A null value makes WritePrivateProfileString remove the key.
			Write(Key, null, Section);
		}

		/// <summary>
		/// Removes the named section from the INI file
		/// </summary>
		/// <param name="Section"></param>
		public void DeleteSection(string Section)
		{
			// A null key makes WritePrivateProfileString remove the whole section.
			Write(null, null, Section);
		}

		/// <summary>
		/// Check for existence of a key within the passed section of the INI file. Returns true if found
		/// </summary>
		/// <param name="Key"></param>
		/// <param name="Section"></param>
		/// <returns></returns>
		public bool KeyExists(string Key, string Section)
		{
			// A key that is present but has an empty value counts as missing.
			return Read(Key, Section).Length > 0;
		}

		#region DllImport declarations for the .ini file object

		/// <summary>
		/// The single-value calls use the Unicode entry points, so strings pass through without a
		/// code page conversion.
		/// </summary>
		[DllImport("kernel32", EntryPoint = "WritePrivateProfileString", CharSet = CharSet.Unicode)]
		private static extern long WritePrivateProfileString(string Section, string Key,
		string Value, string FilePath);

		[DllImport("kernel32", EntryPoint = "GetPrivateProfileString", CharSet = CharSet.Unicode)]
		private static extern int GetPrivateProfileString(string Section, string Key,
		string Default, StringBuilder RetVal, int Size, string FilePath);

		/// <summary>
		/// The section calls use the ANSI entry points with raw byte buffers, which is why their
		/// results are decoded with Encoding.Default.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileSectionNamesA")]
		private static extern int GetSectionNamesList(byte[] lpszReturnBuffer,
							int Size, string FilePath);

		[DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileSectionA")]
		private static extern int GetPrivateProfileSection(string SectionName,
							byte[] lpszReturnBuffer, int Size, string FilePath);

		#endregion
	}

	/// <summary>
	/// Subclass of the IniFile class - returns a section object for easier access
	/// </summary>
	public class INISection
	{
		/// <summary>
		/// Holds no data of its own; every member forwards to the owning IniFile with the stored
		/// section name.
		/// </summary>
		private IniFile _file;
		private string _section;

		/// <summary>
		/// Create a section object
		/// </summary>
		/// <param name="file"></param>
		/// <param name="sectionName"></param>
		public INISection(IniFile file, string sectionName)
		{
			_file = file;
			_section = sectionName;
		}

		/// <summary>
		/// Read the named key and return it
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public string Read(string key)
		{
			return _file.Read(key, _section);
		}

		/// <summary>
		/// Write a new section key to the INI section
		/// </summary>
		/// <param name="key"></param>
		/// <param name="value"></param>
		public void Write(string key, string value)
		{
			_file.Write(key, value, _section);
		}

		/// <summary>
		/// Delete the named key in the section
		/// </summary>
		/// <param name="key"></param>
		public void Delete(string key)
		{
			_file.DeleteKey(key, _section);
		}

		/// <summary>
		/// Returns true if the named key exists in the section
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public bool KeyExists(string key)
		{
			return _file.KeyExists(key, _section);
		}

		/// <summary>
		/// Returns all of the key=value pairs that exist in the section
		/// </summary>
		/// <returns></returns>
		public Dictionary<string, string> Contents()
		{
			return _file.GetSectionContent(_section);
		}

		/// <summary>
		/// The name of the .ini section
		/// </summary>
		public string Name
		{
			get
			{
				return _section;
			}
		}
	}
}
