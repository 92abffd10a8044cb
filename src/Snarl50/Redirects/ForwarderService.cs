/*
 * Exposes the configured network forwards as a redirect. Each valid forwarder appears as a scheme
 * keyed by its Guid, and sending to a scheme hands the notification to that forwarder. Open must
 * run first, because it builds the descriptive info that Info and ArgsReceived read.
 */
using System;
using System.Collections.Generic;
using Melon;
using SnarlSupport;

namespace Snarl50.Redirects {

    public class ForwarderService : Redirect {

        private RedirectInfo     _info;

        public ForwarderService() {
        }

        public override bool Open() {

            // Info returns null until this has run.
            this._info             = new RedirectInfo();
            this._info.BuildDate   = new DateTime(2017, 4, 28);
            this._info.IconPath    = Melon.FilesAndFolders.GetCurrentDirectory() + "redirect\\forwarder.png";
            this._info.Copyright   = "Copyright © 2018 full pellario products";
            this._info.Summary     = "Forwards notifications to remote computers";
            this._info.Flags       = RedirectFlags.SupportsWebAdmin | RedirectFlags.SupportsArgV;
            this._info.Name        = "Forwarding";
            this._info.SettingsUrl = "/network/forwards/";
            this._info.SupportEmail = "support@support-site.example";
            this._info.SupportURL  = "http://support-site.example/";
            this._info.Version     = new Version(5, 0, 1);

            return true;
        }

        public override void Close() {
            base.Close();
        }

        public override RedirectInfo Info {
            get {
                return _info;
            }
        }

        public override void ArgsReceived(string[] argv,StdOut stdOut) {

            // With no arguments, a coloured banner showing the name, version and build date is
            // printed. The prompt is printed in every case.
            if (argv.Length == 0) {
                stdOut.SetColours(System.Drawing.Color.FromArgb(131,118,156), System.Drawing.Color.FromArgb(0, 228, 54));
                stdOut.Print(string.Format("\r\n\r\n{0} Redirect {1:0.00}", this._info.Name, this._info.Version));
                stdOut.Print(string.Format("\r\nBuilt on: {0:dd MMM yy}", this._info.BuildDate));
                stdOut.Print("\r\n");
            }
            stdOut.Print("\r\n$ ");
        }

        public override List<Scheme> Schemes {
            get {
                List<Scheme>      s = new List<Scheme>();
                // The list is built fresh on each read, so forwards added to or removed from the
                // roster appear at once; invalid forwards are left out.
                foreach (Forwarder f in SnarlGlobals.NetworkRoster.Forwards) {
                    if (f.IsValid) s.Add(new Scheme(f.Guid,f.Name,"Forward to " + f.Name));
                }
                return s;
            }
        }

        public override SnarlStatusCodes Send(NotificationInfo notification,string schemeId) {

            // The test scheme id is answered with NotImplemented before any lookup takes place.
            if (schemeId == "___test___") return SnarlStatusCodes.NotImplemented;

            // Scheme ids are forwarder Guids, so an id whose forward has been removed from the
            // roster yields SchemeNotFound.
            Forwarder     f = SnarlGlobals.NetworkRoster.Forwards.Find(r => r.Guid == schemeId);
            if (f != null) {
                f.Forward(notification);
                return SnarlStatusCodes.Success;
            }

            return SnarlStatusCodes.SchemeNotFound;
        }
    }
}
