// Stand-in for Microsoft.VisualBasic.FileIO.TextFieldParser from Microsoft.VisualBasic.dll,
// which Mono doesn't have.  Delimited fields only, as frmConsole splits its command line:
// blank lines are skipped, whitespace around a field is trimmed (but never a delimiter
// character), and a field that starts with a quote runs to the matching quote ("" inside
// is one quote) and may go on over line ends.

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Microsoft.VisualBasic.FileIO
{
	public class MalformedLineException : Exception
	{
		public MalformedLineException(string message, long lineNumber) : base(message)
		{
			LineNumber = lineNumber;
		}

		public long LineNumber { get; private set; }
	}

	public class TextFieldParser : IDisposable
	{
		private TextReader _reader;
		private string[] _delimiters = new string[0];
		private long _lineNumber = 0;

		public TextFieldParser(TextReader reader)
		{
			_reader = reader;
		}

		public string[] Delimiters
		{
			get { return _delimiters; }
			set { _delimiters = value ?? new string[0]; }
		}

		public bool HasFieldsEnclosedInQuotes { get; set; } = true;

		// null at the end of the text
		public string[] ReadFields()
		{
			string line;
			do
			{
				line = _reader.ReadLine();
				if (line == null)
					return null;
				_lineNumber++;
			}
			while (line.Trim().Length == 0);

			List<string> fields = new List<string>();
			int pos = 0;
			while (true)
			{
				pos = skipWhitespace(line, pos);
				StringBuilder field = new StringBuilder();

				if (HasFieldsEnclosedInQuotes && pos < line.Length && line[pos] == '"')
				{
					// quoted: may carry on over line ends
					pos++;
					while (true)
					{
						if (pos >= line.Length)
						{
							string next = _reader.ReadLine();
							if (next == null)
								throw new MalformedLineException("Line " + _lineNumber + " cannot be parsed: a quoted field is not closed", _lineNumber);
							_lineNumber++;
							field.Append('\n');
							line = next;
							pos = 0;
							continue;
						}
						if (line[pos] == '"')
						{
							if (pos + 1 < line.Length && line[pos + 1] == '"')
							{
								field.Append('"');
								pos += 2;
								continue;
							}
							pos++;
							break;
						}
						field.Append(line[pos++]);
					}

					pos = skipWhitespace(line, pos);
					fields.Add(field.ToString());
					if (pos >= line.Length)
						break;
					int dl = delimiterAt(line, pos);
					if (dl == 0)
						throw new MalformedLineException("Line " + _lineNumber + " cannot be parsed: a quoted field is followed by other text", _lineNumber);
					pos += dl;
				}
				else
				{
					int dl = 0;
					while (pos < line.Length && (dl = delimiterAt(line, pos)) == 0)
						field.Append(line[pos++]);

					fields.Add(trimEnd(field.ToString()));
					if (pos >= line.Length)
						break;
					pos += dl;
				}
			}

			return fields.ToArray();
		}

		public void Close()
		{
			if (_reader != null)
				_reader.Close();
			_reader = null;
		}

		public void Dispose()
		{
			Close();
		}

		// length of the delimiter starting at pos, or 0
		private int delimiterAt(string line, int pos)
		{
			foreach (string d in _delimiters)
			{
				if (!String.IsNullOrEmpty(d) && String.CompareOrdinal(line, pos, d, 0, d.Length) == 0)
					return d.Length;
			}
			return 0;
		}

		// whitespace that is not part of a delimiter
		private bool isTrimmable(char c)
		{
			if (!Char.IsWhiteSpace(c))
				return false;
			foreach (string d in _delimiters)
			{
				if (d != null && d.IndexOf(c) >= 0)
					return false;
			}
			return true;
		}

		private int skipWhitespace(string line, int pos)
		{
			while (pos < line.Length && isTrimmable(line[pos]))
				pos++;
			return pos;
		}

		private string trimEnd(string s)
		{
			int end = s.Length;
			while (end > 0 && isTrimmable(s[end - 1]))
				end--;
			return s.Substring(0, end);
		}
	}
}
