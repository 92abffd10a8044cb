using System;
using System.Drawing;

namespace Snarl50
{
	/// <summary>
	/// An entry an extension offers for its submenu in the tray icon's Addons menu.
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

		/// <summary>
		/// The extension's own name for the item, read back from the menu item's Tag when it is clicked
		/// </summary>
		public string Name { get; private set; }
	}
}
