/*
 * Builds the admin pages' HTML table rows and select controls as strings. Field names, input
 * values and option text pass through encode, while labels, hints and header titles are inserted
 * as given, so they may carry markup. List strings are split by SplitList into text/value pairs,
 * which select turns into options.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;

namespace Snarl50
{
	//* HtmlHelpers

	/// <summary>
	/// Form rows and controls of the admin pages; labels and hints are HTML, values are encoded
	/// </summary>

	public static class HtmlHelpers
	{
		/// <summary>
		/// Rows of one cell each
		/// </summary>
		public static class Mk2
		{
			public static string Header( string title )
			{
				return "<tr><th>" + title + "</th></tr>";
			}

			/// <summary>
			/// The Text, Number and Password rows differ only in the input type passed to field;
			/// Number turns its int into text first.
			/// </summary>
			public static string Text( string name, string label, string value, string hint, int size )
			{
				return field( "text", name, label, value, hint, size );
			}

			public static string Number( string name, string label, int value, string hint, int size )
			{
				return field( "number", name, label, value.ToString(), hint, size );
			}

			public static string Password( string name, string label, string value, string hint, int size )
			{
				return field( "password", name, label, value, hint, size );
			}

			/// <summary>
			/// Takes the list as "text=value|text=value". An entry without '=' uses the same string
			/// for both, for example "On=1|Off" gives options On(1) and Off(Off).
			/// </summary>
			public static string List( string name, string label, string list, string selected, string hint )
			{
				return List( name, label, SplitList( list ), selected, hint );
			}

			public static string List( string name, string label, Dictionary<string, string> list, string selected, string hint )
			{
				return "<tr><td class='x2'><b>" + label + "</b><br>" + select( name, list, selected ) + small( hint ) + "</td></tr>";
			}

			/// <summary>
			/// The hidden field posts "0" for an unchecked box; a checked box's later "1" wins
			/// </summary>
			public static string Checkbox( string name, string label, bool value, string hint )
			{
				// Both inputs share the encoded name. The label is inserted as HTML, while the
				// hint goes through small.
				return String.Format( "<tr><td class='x2'><input type='hidden' name='{0}' value='0'><input type='checkbox' name='{0}' value='1'{1}>&nbsp;<b>{2}</b>{3}</td></tr>",
					encode( name ), value ? " checked" : "", label, small( hint ) );
			}

			public static string Info( string label, string value, string hint = "" )
			{
				// With an empty label the bold line and its break are dropped, leaving only the
				// value and the hint.
				return "<tr><td class='x2'>" + ( label != "" ? "<b>" + label + "</b><br>" : "" ) + value + small( hint ) + "</td></tr>";
			}

			public static string InfoText( string text )
			{
				return "<tr><td class='big'>" + text + "</td></tr>";
			}

			public static string Code( string label, string value, string hint )
			{
				// The value is encoded before line breaks become <br>, so the inserted tags
				// survive while markup in the value shows as text. Both \r\n and a bare \n are
				// converted.
				return "<tr><td class='x2'><b>" + label + "</b><p class='code'>" + encode( value ).Replace( "\r\n", "<br>" ).Replace( "\n", "<br>" ) + "</p>" + small( hint ) + "</td></tr>";
			}

			public static string Warn( string label, string value, string hint )
			{
				return "<tr><td class='warn'>" + label + ( value != "" ? "<br>" + value : "" ) + small( hint ) + "</td></tr>";
			}

			/// <summary>
			/// Wraps each option in brackets and joins them with a space; ["a", "b"] gives "[ a ] [
			/// b ]", and an empty list gives "".
			/// </summary>
			public static string OptionsList( List<string> options )
			{
				List<string> items = new List<string>();
				foreach ( string s in options )
					items.Add( "[ " + s + " ]" );

				return String.Join( " ", items );
			}

			public static string SaveButton
			{
				get
				{
					return "<tr><td class='c'><input type='submit' value='Save'></td></tr>";
				}
			}

			private static string field( string type, string name, string label, string value, string hint, int size )
			{
				return String.Format( "<tr><td class='x2'><b>{0}</b><br><input class='x2' type='{1}' name='{2}' value='{3}' size='{4}'>{5}</td></tr>",
					label, type, encode( name ), encode( value ), size, small( hint ) );
			}
		}

		public static string DropdownListManual( string name, string list, string label, string selected )
		{
			return "<tr><td>" + label + "</td><td>" + DropdownListRaw( name, list, selected ) + "</td></tr>";
		}

		public static string DropdownListRaw( string name, string list, string selected )
		{
			return select( name, SplitList( list ), selected );
		}

		/// <summary>
		/// Empty entries from "||" are skipped. A repeated text keeps the last value given, and
		/// only the first '=' splits, so "a=b=c" maps "a" to "b=c".
		/// </summary>
		private static Dictionary<string, string> SplitList( string list )
		{
			Dictionary<string, string> items = new Dictionary<string, string>();
			foreach ( string entry in list.Split( new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries ) )
			{
				int i = entry.IndexOf( '=' );
				if ( i < 0 )
					items[ entry ] = entry;
				else
					items[ entry.Substring( 0, i ) ] = entry.Substring( i + 1 );
			}
			return items;
		}

		/// <summary>
		/// Each key is the text shown and each value is what gets posted. An option is marked
		/// selected when its value equals selected ignoring case, so with a duplicate value more
		/// than one option can be marked.
		/// </summary>
		private static string select( string name, Dictionary<string, string> list, string selected )
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat( "<select name='{0}'>", encode( name ) );
			foreach ( KeyValuePair<string, string> item in list )
				sb.AppendFormat( "<option value='{0}'{1}>{2}</option>", encode( item.Value ), String.Equals( item.Value, selected, StringComparison.OrdinalIgnoreCase ) ? " selected" : "", encode( item.Key ) );
			sb.Append( "</select>" );
			return sb.ToString();
		}

		internal static string small( string hint )
		{
			// A null or empty hint adds nothing, so the Mk2 rows can pass "" freely.
			return String.IsNullOrEmpty( hint ) ? "" : "<p class='small'>" + hint + "</p>";
		}

		internal static string encode( string s )
		{
			// A null value becomes "", so the callers never have to check for null.
			return HttpUtility.HtmlEncode( s ?? "" );
		}
	}
}
