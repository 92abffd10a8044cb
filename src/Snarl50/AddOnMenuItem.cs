using System;
using System.Drawing;

namespace Snarl50
{
	/// <summary>
	/// Fixed once built: every property has a private setter, and only the constructor sets them.
	/// </summary>
	public class AddOnMenuItem
	{
		public AddOnMenuItem(string text, Image image, EventHandler handler, string name)
		{
			Text = text;
			Image = image;
			Handler = handler;
			Name = name;
		}

		public string Text { get; private set; }

		public Image Image { get; private set; }

		public EventHandler Handler { get; private set; }

		// the extension's own name for the item, read back when it is clicked
		public string Name { get; private set; }
	}
}
