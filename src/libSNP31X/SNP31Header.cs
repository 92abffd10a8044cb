using System;
using syvodex.libSnarl;

namespace libSNP31X
{
	/// <summary>
	/// An object to decode SNP/3.1 header requests into a format we can use
	/// </summary>
	public class SNP31Header
	{
		private string _version = "";
		private string _action = "";
		private HashTypes _hashType = HashTypes.None;
		private string _keyHash = "";
		private string _salt = "";
		private StatusCodes _status = StatusCodes.NotInitialised;
		private EncryptionTypes _encType = EncryptionTypes.None;
		private string _iv = "";

		/// <summary>
		/// Decode the header
		/// </summary>
		/// <param name="header"></param>
		public SNP31Header(string header)
		{
			header = header.Trim();
			// Status is set before each stage, so an early return leaves the code of the stage
			// that failed.
			_status = StatusCodes.UnsupportedVersion;
			if (!header.StartsWith("SNP/3.1")) return;

			_status = StatusCodes.ArgMissing;
			string[] headers = header.Split(' ');
			// The header is split on single spaces, so a double space adds an empty element and
			// changes the count. "SNP/3.1 NOTIFY" gives 2 parts; adding hashing and encryption
			// gives 4.
			if (headers.Length < 2 || headers.Length > 4) return;

			_status = StatusCodes.UnknownCommand;
			if (!SNP31X.IsValidAction(headers[1])) return;

			//	Check for hashing details
			if (headers.Length > 2)
			{
				if (!checkHashing(headers[2])) return;

				//	Anything after that is our encryption
				if (headers.Length > 3)
				{
					if (!checkEncryption(headers[3])) return;
				}
			}

			// Success, Version and Action are set only after every check passes, so on failure
			// Version and Action stay empty.
			_status = StatusCodes.Success;

			//	Extract our version
			int sep = headers[0].IndexOf('/');
			// For example, "SNP/3.1" gives "3.1".
			_version = headers[0].Substring(sep + 1);

			_action = headers[1];
		}

		public StatusCodes Status
		{
			get
			{
				return _status;
			}
		}

		public bool IsRequest
		{
			get
			{
				return SNP31X.IsRequest(_action);
			}
		}

		public string Version
		{
			get
			{
				return _version;
			}
		}

		public string Action
		{
			get
			{
				return _action;
			}
		}

		public HashTypes HashType
		{
			get
			{
				return _hashType;
			}
		}

		public string KeyHash
		{
			get
			{
				return _keyHash;
			}
		}

		public string Salt
		{
			get
			{
				return _salt;
			}
		}

		public EncryptionTypes EncryptionType
		{
			get
			{
				return _encType;
			}
		}

		public string IV
		{
			get
			{
				return _iv;
			}
		}

		/// <summary>
		/// Pass this the incoming hashing details - 'type:hash.salt'. If valid we return TRUE but if hashing specified but type unsupported we
		/// return FALSE
		/// </summary>
		private bool checkHashing(string typeKeyAndSalt)
		{
			// The status and hash type are set first, so any false return leaves
			// UnsupportedHashing and Invalid. For example, "SHA256:abc.def" gives type SHA256, key
			// "abc" and salt "def".
			_status = StatusCodes.UnsupportedHashing;
			//		Split at : for type
			_hashType = HashTypes.Invalid;
			int sep = typeKeyAndSalt.IndexOf(":");
			if (sep < 1) return false;

			//	Extract the type
			string type = typeKeyAndSalt.Substring(0, sep);
			string keyAndSalt = typeKeyAndSalt.Substring(sep + 1);

			//	Split at . character
			sep = keyAndSalt.IndexOf(".");
			// A missing separator, or one in first place, is rejected, so the type and key are
			// never empty. The salt may be empty and keeps any later dots.
			if (sep < 1) return false;

			string key = keyAndSalt.Substring(0, sep);
			string salt = keyAndSalt.Substring(sep + 1);

			//	Check hashing type
			switch (type)
			{
				case "MD5":
					_hashType = HashTypes.MD5;
					break;
				case "SHA1":
					_hashType = HashTypes.SHA1;
					break;
				case "SHA256":
					_hashType = HashTypes.SHA256;
					break;
				case "SHA512":
					_hashType = HashTypes.SHA512;
					break;
				default:
					return false;
			}
			_keyHash = key;
			_salt = salt;
			return true;
		}

		/// <summary>
		/// Check contents of PEM arg for supported encryption
		/// </summary>
		/// <param name="typeAndIV"></param>
		private bool checkEncryption(string typeAndIV)
		{
			_status = StatusCodes.UnsupportedEncryption;
			// For example, "AES:xyz" gives AES256 with IV "xyz". A missing colon or more than one
			// colon fails.
			string[] pems = typeAndIV.Split(':');
			if (pems.Length != 2) return false;

			switch (pems[0])
			{
				case "AES":
					_encType = EncryptionTypes.AES256;
					break;
				default:
					_encType = EncryptionTypes.Unknown;
					return false;
			}

			_iv = pems[1];
			return true;
		}
	}
}
