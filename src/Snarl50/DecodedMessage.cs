/*
 * Holds the outcome of decoding one incoming message: its type, status, error hint, the request
 * strings derived from it, its key-value data and any key hash details. The error constructors
 * mark the message Invalid with a status code and a hint, while the other fields are filled
 * directly by the decoding code.
 */
using System;
using System.Collections.Generic;
using SnarlSupport;
using syvodex.libSnarl;

namespace Snarl50
{
	/// <summary>
	///     Details a message decoded by a Transport object.
	/// </summary>
	public class DecodedMessage
	{
		public MessageTypes MessageType;
		public int TransportVersion;
		public bool MoreToDo;
		public SnarlStatusCodes StatusCode = SnarlStatusCodes.NotInitialised;
		public string ErrorHint = "";
		public List<string> Requests = new List<string>();
		public Dictionary<string, string> Data = new Dictionary<string, string>();
		public string KeyHash = "";
		public string Salt = "";
		public HashTypes HashType = HashTypes.None;

		public DecodedMessage()
		{
		}

		public DecodedMessage(SnarlStatusCodes errorCode, string hint) :
			this(errorCode, hint, 0)
		{
		}
		
		public DecodedMessage(SnarlStatusCodes errorCode, string hint, int transportVersion)
		{
			StatusCode = errorCode;
			MessageType = MessageTypes.Invalid;
			ErrorHint = hint;
			TransportVersion = transportVersion;
		}

		/// <summary>
		/// Dictionary.Add throws if the key is already present, so a duplicate key in a message
		/// fails here instead of overwriting the earlier value.
		/// </summary>
		public void Add(Entry entry)
		{
			// adds a new key-value pair to the request data
			Data.Add(entry.Key, entry.Value);
		}

		public string GetValue(string key, string alt = "")
		{
			// returns the value of 'key', or 'alt' if not found
			if (!Data.ContainsKey(key))
				return alt;
			return Data[key];
		}

		/// <summary>
		/// Empty when no hash type is set; otherwise it is the upper-cased hash type name, a colon,
		/// the hash, a dot and the salt, so hash "ab" and salt "cd" give "&lt;TYPE&gt;:ab.cd".
		/// </summary>
		public string KeyTypeHashAndSalt
		{
			get
			{
				if (HashType != HashTypes.None)
					return HashType.ToString().ToUpper() + ":" + KeyHash + "." + Salt;
				return "";
			}
		}

		/// <summary>
		/// Response, success, failure, callback and goodbye types count as replies; every other
		/// type, including Invalid, does not.
		/// </summary>
		public bool IsResponse
		{
			get
			{
				switch (MessageType)
				{
					case MessageTypes.Response:
					case MessageTypes.SuccessResponse:
					case MessageTypes.FailureResponse:
					case MessageTypes.Callback:
					case MessageTypes.Goodbye:
						return true;
				}
				return false;
			}
		}
	}
}
