/*
 * Builds two-cell table rows for settings forms: a label with a small hint on the left, the
 * control on the right. Name and value pass through HtmlHelpers.encode, while label and hint go
 * into the row as given.
 */
namespace Snarl50
{
	//* ManualHtmlHelpers

	/// <summary>
	/// Two-cell form rows: label and hint, then the control
	/// </summary>

	public static class ManualHtmlHelpers
	{
		public static string DropdownList( string name, string label, string list, string selected )
		{
			// Dropdowns get no hint, so their left cell holds only the label.
			return row( label, "", HtmlHelpers.DropdownListRaw( name, list, selected ) );
		}

		public static string NumberBox( string name, string label, string value, string hint )
		{
			return row( label, hint, input( "number", name, value ) );
		}

		public static string TextBox( string name, string label, string value, string hint )
		{
			return row( label, hint, input( "text", name, value ) );
		}

		private static string input( string type, string name, string value )
		{
			return "<input type='" + type + "' name='" + HtmlHelpers.encode( name ) + "' value='" + HtmlHelpers.encode( value ) + "'>";
		}

		private static string row( string label, string hint, string control )
		{
			return "<tr><td class='setting'>" + label + HtmlHelpers.small( hint ) + "</td><td>" + control + "</td></tr>";
		}
	}
}
