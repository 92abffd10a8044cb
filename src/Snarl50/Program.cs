/*
 * Starts the program: runs BootStrap, pumps Windows messages on SnarlGlobals.form until it closes,
 * then calls Quit.
 */
using System;
using System.Windows.Forms;

namespace Snarl50
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var boot = new BootStrap();
            boot.Go();
            Application.Run(SnarlGlobals.form);
            boot.Quit();
        }
    }
}
