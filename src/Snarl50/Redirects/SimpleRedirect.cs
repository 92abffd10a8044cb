/*
 * A redirect with a single scheme, "debug", that writes each notification it is sent as one Trace
 * line. Open fills in its description and flags, ArgsReceived answers a console with a banner and
 * prompt, and Send checks the scheme id before writing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SnarlSupport;

namespace Snarl50.Redirects
{
    // test redirect (debug builds only): passes each notification on to the debug log
    public class SimpleRedirect : Redirect
    {
        private RedirectInfo _info;

        public override bool Open()
        {
            _info = new RedirectInfo();
            _info.Name = "Simple Redirect";
            _info.Summary = "Just a test redirect.  Writes notifications to the debug log";
            _info.IconPath = Melon.FilesAndFolders.GetCurrentDirectory() + "redirect\\simple.png";
            _info.BuildDate = new DateTime(2017, 1, 10);
            _info.Copyright = "Copyright 2017 sample works";
            _info.SupportEmail = "";
            _info.SupportURL = "www.vendor.example";
            _info.Version = new Version(5, 0, 1);
            _info.Flags = RedirectFlags.SupportsArgV | RedirectFlags.SupportsTesting;
            return true;
        }

        public override RedirectInfo Info
        {
            get { return _info; }
        }

        public override void ArgsReceived(string[] argv, StdOut stdOut)
        {
            // Only an empty argument list prints the name and version banner; the "$ " prompt
            // follows every call.
            if (argv.Length == 0)
            {
                stdOut.Print(string.Format("\r\n\r\n{0} {1}", _info.Name, _info.Version));
                stdOut.Print("\r\n");
            }
            stdOut.Print("\r\n$ ");
        }

        public override List<Scheme> Schemes
        {
            get
            {
                List<Scheme> schemes = new List<Scheme>();
                // "debug" is the only id Send accepts.
                schemes.Add(new Scheme("debug", "Debug log", "Write to the debug log"));
                return schemes;
            }
        }

        public override SnarlStatusCodes Send(NotificationInfo notification, string schemeId)
        {
            // Any other scheme id, including an empty one, is refused without writing anything.
            if (schemeId != "debug")
            {
                return SnarlStatusCodes.SchemeNotFound;
            }

            // Example: app "Mail", event "new", title "Hi" and text "Body" give "SimpleRedirect:
            // [Mail/new] Hi: Body".
            Trace.WriteLine(string.Format("SimpleRedirect: [{0}/{1}] {2}: {3}", notification.AppName, notification.EventName, notification.Title, notification.Text));
            return SnarlStatusCodes.Success;
        }
    }
}
