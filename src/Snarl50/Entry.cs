/*
 * Holds one key/value string pair, built from two strings, a KeyValuePair, an HTTP header line, or
 * a combined entry split by Lists.SplitEntry; only Value can change afterwards.
 */
using System;
using System.Collections.Generic;

using Melon;

using SnarlSupport;

namespace Snarl50
{
	public class Entry
	{
		string _key = "";
		string _value = "";

		public Entry(string key, string value)
		{
			_key = key;
			_value = value;
		}

		public Entry(KeyValuePair<string, string> keyValuePair) : this(keyValuePair.Key, keyValuePair.Value)
		{
		}

		// converts an HTTP Headeritem in the format "x-foo: y-bar"
		public Entry(string headerItem, bool useFirst)
		{
			// The key must be non-empty: with no ": " or one at the very start, key and value stay
			// empty; e.g. "Content-Length: 12" gives key "Content-Length" and value "12".
			var separator = headerItem.IndexOf(": ");
			if(separator > 0)
			{
				_key = headerItem.Substring(0, separator);
				_value = headerItem.Substring(separator + 2);
			}
		}

		public Entry(string keyAndValue)
		{
			var pair = Lists.SplitEntry(keyAndValue);
			_key = pair.Key.Replace("%3d", "=");
			_value = pair.Value.Replace("%3d", "=");
		}

		public string Key { get { return _key; } }

		public string Value
		{
			get { return _value; }
			set { _value = value; }
		}

	}
}
