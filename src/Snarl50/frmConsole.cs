/*
 * A console window built on one multiline textbox: on Enter, the text typed after the last prompt
 * is split into quote-aware arguments and sent to one of three places. If an XBus server signature
 * is set, the arguments go to that app and its JSON reply can recolour the box and print text.
 * Otherwise, if an add-on handler is set, it receives them along with the redirect writer.
 * Otherwise the built-in monitor runs a command, or finds an app, extension or plugin by that name
 * and switches into it. "exit" leaves any mode with a cold start, and closing the window as a user
 * only hides it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Melon.Drawing;
using syvodex.XBus.Shared;
using Newtonsoft.Json;
using Snarl50.XBus;
using System.IO;
using Microsoft.VisualBasic.FileIO;
using Snarl50.Extensions;

namespace Snarl50
{
	public partial class frmConsole : Form
	{
        /// <summary>
        /// Called by createCaret with a zero bitmap handle, which gives a solid caret of the given
        /// pixel width and height.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool CreateCaret(IntPtr hWnd, IntPtr hBitmap, int nWidth, int nHeight);
        /// <summary>
        /// A newly created caret stays hidden until this is called.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool ShowCaret(IntPtr hWnd);

		public frmConsole()
		{
			InitializeComponent();
		}

        /// <summary>
        /// Non-null while an extension or plugin owns the console; handleLineEntry then passes
        /// every line to it, including "exit". Cleared by warmStart.
        /// </summary>
        private ConsoleHandler _handler;

        /// <summary>
        /// Index in the textbox text where the current prompt ends. Everything from here on is read
        /// as the typed line, and prompt resets it.
        /// </summary>
        private int _lastpos = 0;

        /// <summary>
        /// Signature of a console-capable app. When it is not empty, lines are forwarded over XBus
        /// instead of being handled here.
        /// </summary>
        private string _XBusServer = "";

        /// <summary>
        /// Last non-empty line, typed back in when Escape is pressed.
        /// </summary>
        string _lastCommand = "";
        
        /// <summary>
        /// _stdOut is created first because handlers are given it as soon as one is selected.
        /// </summary>
        private void frmConsole_Load(object sender, EventArgs e)
        {
            // set up the redirect system
            _stdOut = new StdOut(this);
            
            // completely clean start...
            coldStart();

            prompt();
        }

        /// <summary>
        /// Clears the screen and then resets state. Calling warmStart alone keeps the existing
        /// text.
        /// </summary>
        private void coldStart()
        {
            Cls();
            warmStart();
        }

        /// <summary>
        /// Returns to monitor mode by clearing both the handler and the server, restores the
        /// default colours, and prints the banner.
        /// </summary>
        private void warmStart()
        {
            _lastCommand = "";
            _handler = null;
            _XBusServer = "";

            tbInput.BackColor = Color.FromArgb(64, 64, 224);
            tbInput.ForeColor = Color.FromArgb(160, 160, 255);

            // Rebuilt from scratch on each warm start, so "help" lists exactly these three
            // entries.
            _commands = new HelpPack();
            _commands.Add("bye", "Resets the monitor");
            _commands.Add("clr", "Clears the screen");
            _commands.Add("list", "List available connections");

            output("\r\n Snarl Monitor 1.5");
            output("\r\n Copyright © 2005-2017 full pellario products");
            output("\r\n\r\nType 'help' for command list");
            output("\r\n");
        }

        public void Cls()
        {
            tbInput.Clear();
        }

        public void Print(string str)
        {
            output(str);
        }

        /// <summary>
        /// An exception from either assignment is swallowed, so a colour the textbox rejects, such
        /// as a transparent background, leaves the earlier colours in place.
        /// </summary>
        public void SetColours(Color bk, Color tx)
        {
            try
            {
                tbInput.BackColor = bk;
                tbInput.ForeColor = tx;
            }
            catch
            {
            }
        }

        /// <summary>
        /// The "* " marker appears only in monitor mode. In the other modes the caret still moves
        /// to the end and _lastpos is updated, so the next read starts after any output the handler
        /// wrote.
        /// </summary>
        private void prompt()
        {
            if (isMonitor == true)
            {
                tbInput.Text += "\r\n* ";
            }

            // scroll to the bottom
            tbInput.Select(tbInput.Text.Length, 0);
            tbInput.ScrollToCaret();

            // Recorded after the marker is added, so the marker is never part of the read line.
            _lastpos = tbInput.Text.Length;
        }

        private void output(string str)
        {
            // AppendText adds at the end and moves the caret there, so output always lands below
            // the text already shown.
            tbInput.AppendText(str);
            tbInput.Invalidate();
        }

        /// <summary>
        /// Only Escape and Enter are intercepted. All other keys edit the textbox normally,
        /// including text before _lastpos.
        /// </summary>
        private void tbInput_KeyPress(object sender, KeyPressEventArgs e)
        {
            switch (e.KeyChar)
            {
                // Recalls the last command onto the end of the text without submitting it. Enter
                // must still be pressed.
                case (char)27:
                    tbInput.AppendText(_lastCommand);
                    break;
                // Handled is set so the textbox, which accepts Return, does not insert a line
                // break into the buffer before prompt records the new position.
                case ((char)13):

                    // get latest line (none where the prompt itself was deleted)
                    string line = tbInput.Text.Substring(Math.Min(_lastpos, tbInput.Text.Length)).Trim();

                    // don't handle this bit obviously...
                    e.Handled = true;

                    // do whatever we need to do with it
                    handleLineEntry(line);

                    // drop prompt now
                    prompt();

                    break;

            }
       
        }

        /// <summary>
        /// The caret is recreated on both Shown and Activated, so the 7×14 caret appears each time
        /// the form comes forward.
        /// </summary>
        private void frmConsole_Shown(object sender, EventArgs e)
        {
            createCaret();
        }

        private void frmConsole_Activated(object sender, EventArgs e)
        {
            createCaret();
        }

        // used so we have something to redirect to
        private StdOut _stdOut;

        /// <summary>
        /// Checks run in this order: "exit" first in any mode, then XBus server, then handler, then
        /// the monitor. The whole trimmed line must equal "exit" exactly.
        /// </summary>
        private void handleLineEntry(string input)
        {
            string[] args = splitInput(input);

            // special case!
            if (input == "exit")
            {
                if (_handler != null)
                {
                    // The handler sees the "exit" arguments before coldStart drops it.
                    _handler.ArgsReceived(args, _stdOut);
                }
                else
                {
                    if (!String.IsNullOrEmpty(_XBusServer))
                    {
                        // The reply is not checked, and the cold start happens either way.
                        new XBusRequest("QuitRequested").SendTo(_XBusServer);
                    }
                }
                coldStart();
                return;
            }

            // if this isn't the previous command being reissued, remember it
            if (input != "")
            {
                // A blank line leaves the remembered command unchanged, so Escape still recalls
                // the last real one.
                _lastCommand = input;
            }

            // to XBus server?
            if (!String.IsNullOrEmpty(_XBusServer))
            {
                xBusServerDoCommand(args);
                return;
            }

            // sink it to whatever extension is using this window
            if (_handler != null)
            {
                _handler.ArgsReceived(args, _stdOut);
                return;
            }

            // no - we're doing it..
            monitorHandleLineEntry(input);
        }

        /// <summary>
        /// Packs the arguments with their count into SnarlConsoleArgs and sends them as
        /// "snarl:args_received". On Ok, the reply is read as SnarlConsoleReply, and Paper, Pen and
        /// Text are each applied only when not empty. For example, Paper "#202040" becomes
        /// background RGB(32,32,64).
        /// </summary>
        private void xBusServerDoCommand(string[] args)
        {
            // build the object we want to send
            SnarlConsoleArgs pkt = new SnarlConsoleArgs();

            // add in the data
            pkt.ArgC = args.Length;
            // An empty array gives ArgC 0. monitorLookForItem sends this as the first call when it
            // switches into an app.
            foreach (string arg in args)
            {
                pkt.Args.Add(arg);
            }

            XBusReply reply = new XBusRequest("snarl:args_received", pkt).SendTo(_XBusServer);
            if (reply.StatusCode == XBusStatus.Ok)
            {
                SnarlConsoleReply info = null;
                // A parse or colour error stops processing, and fields applied before the failure
                // remain.
                try
                {
                    // we expect a response of our own creation
                    info = JsonConvert.DeserializeObject<SnarlConsoleReply>(reply.ToString());

                    // do the paper first so the text is visible...
                    if (String.IsNullOrEmpty(info.Paper) == false)
                        tbInput.BackColor = Colours.ColorFromHexString(info.Paper);

                    if (String.IsNullOrEmpty(info.Pen) == false)
                        tbInput.ForeColor = Colours.ColorFromHexString(info.Pen);

                    if (String.IsNullOrEmpty(info.Text) == false)
                        output(info.Text);
                }
                catch
                {
                }
            }
            else
            {
                // output communication error
                output(String.Format("\r\n\r\n**Communication with server {0} failed: {1}\r\n", _XBusServer, reply.StatusCode.ToString()));
                // warmStart, not coldStart, so the failure message stays on screen while the
                // console drops back to monitor mode.
                warmStart();
            }
        }

        /// <summary>
        /// True only when neither a handler nor a server is active. prompt uses this to decide
        /// whether to show the "* " marker.
        /// </summary>
        private bool isMonitor
        {
            get { return _handler == null && (String.IsNullOrEmpty(_XBusServer) == true); }
        }


        /// <summary>
        /// handles input for the monitor only
        /// </summary>
        /// <param name="input"></param>
        private void monitorHandleLineEntry(string input)
        {
            // break up the args
            string[] args = splitInput(input);

            // produce nothing if there are no args
            if (args.Length < 1)
                return;

            // for testing
            if (args[0] == "nightmare")
            {
                // Builds the handler directly without a roster lookup. The empty arguments act as
                // the entry signal, as they do for roster matches.
                _handler = new LoadedExtension(new Nightmare());
                _handler.ArgsReceived(new string[] { }, _stdOut);
                return;
            }

            // see if it's a registration or extension address first
            if (monitorLookForItem(args[0]) == false)
            {
                // no - we have to handle it...
                monitorDoCommand(args.ToList());
            }
        }

        /// <summary>
        /// look for an item with the name specified...
        /// </summary>
        /// <param name="name"></param>
        private bool monitorLookForItem(string name)
        {
            // do we find an app first ?
            Registration appreg = SnarlGlobals.AppRoster.AppsList.Find(r => r.Signature.ToLower() == name.ToLower());
            // Matching ignores case, and a signature match takes priority; titles are searched
            // only when no signature matches.
            if (appreg == null)
            {
                appreg = SnarlGlobals.AppRoster.AppsList.Find(r => r.Title.ToLower() == name.ToLower());
            }
            if (appreg != null)
            {
                // An app found without "console" support falls through to the extension search
                // instead of ending the lookup.
                if (appreg.Supports("console") == true)
                {
                    // and intercept its input
                    _XBusServer = appreg.Signature;

                    // that's it..
                    xBusServerDoCommand(new string[] { });

                    return true;
                }
            }

            // now look for an extension - these will be up to us to handle but we need
            // to spin them up with the right information
            _handler = SnarlGlobals.AddOnsRoster.Extensions.Find(r => r.Info.Name.ToLower() == name.ToLower());
            // Plugins are searched only when no extension name matches. If both lookups fail,
            // _handler stays null and the monitor stays in charge.
            if (_handler == null)
            {
                // now look for plugins
                _handler = SnarlGlobals.AddOnsRoster.Plugins.Find(r => r.Info.Name.ToLower() == name.ToLower());
            }
            bool isFound = (_handler != null);
            if (isFound == true)
            {
                // signal we want to go in to an extension
                _handler.ArgsReceived(new string[] { }, _stdOut);
            }
            return isFound;
        }

        /// <summary>
        /// args[0] always exists here, because the caller returns on an empty array and splitInput
        /// turns a blank line into one empty string.
        /// </summary>
        private void monitorDoCommand(List<string> args)
        {
            int n = 0;

            // trigger on the first arg...
            switch (args[0])
            {
                case "apps":
                    // Numbering starts at 0. For example, two apps print "0 A" and "1 B", then "2
                    // listed".
                    List<string> appNames = monitorBuildAppsList();
                    foreach (string appName in appNames)
                    {
                        output(String.Format("\r\n{0} {1}", n.ToString(), appName));
                        n++;
                    }
                    output(String.Format("\r\n{0} listed\r\n", n.ToString()));
                    break;
                case "bye":
                    coldStart();
                    break;
                case "clr":
                    Cls();
                    break;

                case "demo":
                    SnarlGlobals.DoSnarlNotification("Launch Detected", "Indian Ocean Monitoring Station GCA6 has detected possible ICBM plume at 43.237789, 55.979883", "!system-warning", SNARL_MISC_BITS.SNARL_CLASS_GENERAL, "");
                    SnarlGlobals.DoSnarlNotification("Inbound Threat Confirmed", "Event GCA6-0045201 ICBM confirmed hostile.  Moving to threat response...", "!system-critical", SNARL_MISC_BITS.SNARL_CLASS_GENERAL, "");
                    SnarlGlobals.DoSnarlNotification("System Normal", "Thermoguidance Laser activated.  Target GCA6-0045201 obliterated.  Have a nice day.", "!system-info", SNARL_MISC_BITS.SNARL_CLASS_GENERAL, "");
                    break;

                case "extensions":
                    foreach (LoadedExtension ext in SnarlGlobals.AddOnsRoster.Extensions)
                    {
                        // Shown only if the extension has the SupportsConsole flag and its name
                        // does not start with "!", the same filter that list uses.
                        if (((ext.Info.Flags & ExtensionFlags.SupportsConsole) != 0) && ext.Info.Name.StartsWith("!") == false)
                            output("\r\n" + ext.Info.Name);
                    }
                    break;

                case "help":
                    output(_commands.GetHelpPage("\r\n\r\nHelp Page\r\n=========\r\n"));
                    break;

                case "list":
                    monitorDoList();
                    break;

                case "net":
                    SnarlGlobals.NetworkRoster.ConsoleDoNet(args);
                    break;

                case "regs":
                    // Lists every registration, not just console-capable ones, numbered from 0 and
                    // padded to four columns.
                    int x = 0;
                    foreach (App reg in SnarlGlobals.AppRoster.AppsList)
                    {
                        output(String.Format("\r\n{0} {1}", x.ToString().PadRight(4), reg.Signature));
                        x++;
                    }
                    break;

                case "reg":
                    SnarlGlobals.AppRoster.ConsoleDoReg(args);
                    break;

                case "services":
                    foreach (LoadedRedirect redirect in SnarlGlobals.AddOnsRoster.Plugins)
                    {
                        if (redirect.SupportsConsole == true)
                            output("\r\n" + redirect.Info.Name);
                    }
                    break;

                case "subs":
                    output(SnarlGlobals.NetworkRoster.ConsoleSubscriptions());
                    break;

                case "sub":
                    // Needs exactly one argument after "sub". args[1] is converted with 0 passed
                    // as the fallback.
                    if (args.Count == 2)
                    {
                        int subid = Melon.Goodies.StringToNumber(args[1], 0);
                        output(SnarlGlobals.NetworkRoster.ConsoleSubscription(subid));
                    }
                    else
                    {
                        output("\r\nMISMATCH ERROR");
                    }
                    break;

                case "welcome_message":
                    Snarl50.SnarlGlobals.DoHelloMessage();
                    break;

                // A blank line does nothing, and the prompt is redrawn afterwards.
                case "":
                    break;

                default:
                    SnarlGlobals.Con.Error(SnarlGlobals.Con.ConsoleErrors.UnknownCommand);
                    break;
            }

        }

        /// <summary>
        /// Numbering starts at 1, unlike "apps". Each row gives the number, a kind letter (a = app,
        /// x = extension, s = service) and the name.
        /// </summary>
        private void monitorDoList()
        {
            Dictionary<string, string> allitems = monitorBuildAllItemsList();
            int n = 0;
            foreach (KeyValuePair<string, string> pair in allitems)
            {
                n++;
                output(String.Format("\r\n{0} {1} {2}", n.ToString().PadRight(4), pair.Value, pair.Key));
            }

            output(String.Format("\r\n{0} listed\r\n", n.ToString()));
        }

        private List<string> monitorBuildAppsList()
        {
            List<string> names = new List<string>();

            // ok, we only want stuff that is supporting xbus...
            List<string> svrs = syvodex.XBus.Shared.XBus.EnumServers();

            // Keeps only apps whose signature appears among the enumerated XBus servers and that
            // also support "console". The list holds titles, which monitorLookForItem also
            // accepts.
            foreach (App reg in SnarlGlobals.AppRoster.AppsList)
            {
                if ((svrs.Contains(reg.Signature) == true) && (reg.Supports("console") == true))
                {
                    names.Add(reg.Title);
                }
            }

            return names;
        }

        /// <summary>
        /// For a repeated name the first kind added wins, in the order app, extension, service. For
        /// example, an app and an extension both called "Foo" give a single "a Foo" row.
        /// </summary>
        private Dictionary<string, string> monitorBuildAllItemsList()
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();

            // add apps...
            List<string> apps = monitorBuildAppsList();
            foreach (string app in apps)
            {
                if (!dict.ContainsKey(app)) dict.Add(app, "a");
            }

            // add extensions
            foreach (LoadedExtension ext in SnarlGlobals.AddOnsRoster.Extensions)
            {
                if (((ext.Info.Flags & ExtensionFlags.SupportsConsole) != 0) && ext.Info.Name.StartsWith("!") == false)
                {
                    if (!dict.ContainsKey(ext.Info.Name)) dict.Add(ext.Info.Name, "x");
                }
            }

            // and services
            foreach (LoadedRedirect service in SnarlGlobals.AddOnsRoster.Plugins)
            {
                if (service.SupportsConsole == true)
                    if (!dict.ContainsKey(service.Info.Name)) dict.Add(service.Info.Name, "s");
            }

            // make at least one last effort to sort it properly
            return dict.OrderBy(r => r.Key).ToDictionary(r => r.Key, r => r.Value);
        }

        /// <summary>
        /// The 7×14-pixel caret replaces the textbox's own caret. It needs the control's window
        /// handle, so it is only made from Shown and Activated.
        /// </summary>
        private void createCaret()
        {
            CreateCaret(tbInput.Handle, IntPtr.Zero, 7, 14);
            ShowCaret(tbInput.Handle);
        }
        private void frmConsole_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a close started by the user is cancelled, and the form is hidden with its state
            // kept. Closes for other reasons go ahead normally.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                this.Hide();
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Splits on spaces and respects quotes, so reg "My App" gives ["reg", "My App"].
        /// Consecutive spaces produce empty fields.
        /// </summary>
        private string[] splitInput(string input)
        {
            string[] parsedStrings;

            using (StringReader sReader = new StringReader(input))
            {
                using (TextFieldParser parser = new TextFieldParser(sReader))
                {
                    parser.Delimiters = new string[] { " " };
                    parser.HasFieldsEnclosedInQuotes = true;
                    try
                    {
                        parsedStrings = parser.ReadFields();
                    }
                    catch (MalformedLineException)
                    {
                        // an unbalanced quote: take the words as they are
                        parsedStrings = input.Split(' ');
                    }
                }
            }

            // ReadFields returns null for empty input. This is replaced with one empty string so
            // callers can always read index 0.
            if (parsedStrings == null)
            {
                return new string[] { "" };
            }
            return parsedStrings;
        }

        /// <summary>
        /// Help entries that "help" prints, filled in by warmStart.
        /// </summary>
        private HelpPack _commands;
    }
}
