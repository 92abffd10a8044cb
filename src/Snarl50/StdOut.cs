/*
 * Forwards Print, Cls and SetColours to a console form, and does nothing when it was constructed
 * with a null console, so callers need no null check.
 */
using System.Windows.Forms;
using System.Drawing;

namespace Snarl50
{
	public class StdOut
	{
		private frmConsole _console;
		public StdOut(frmConsole console)
		{
			_console = console;
		}

		public void Print(string text)
		{
			if (_console != null)
				_console.Print(text);
		}

		public void Cls()
		{
			if (_console != null)
				_console.Cls();
		}
        public void SetColours(Color background, Color text)
        {
            if (_console != null)
                _console.SetColours(background, text);
        }
	}
}
