/*
 * A redirect whose Open fills in its description and then always throws InvalidOperationException,
 * so it never opens.
 */
using System;

namespace Snarl50.Redirects
{
    // test redirect (debug builds only): never opens
    public class BadRedirect : Redirect
    {
        private RedirectInfo _info;

        public override bool Open()
        {
            // _info is set before the throw, so Info still returns these details after the failed
            // Open; before Open it returns null.
            _info = new RedirectInfo();
            _info.Name = "Bad Redirect";
            _info.Summary = "Just a test redirect.  It doesn't do anything: not even start...";
            _info.IconPath = Melon.FilesAndFolders.GetCurrentDirectory() + "redirect\\bad.png";
            _info.BuildDate = new DateTime(2017, 1, 10);
            _info.Copyright = "Copyright 2017 sample works";
            _info.SupportEmail = "";
            _info.SupportURL = "www.vendor.example";
            _info.Version = new Version(5, 666, 666);
            _info.Flags = RedirectFlags.None;

            throw new InvalidOperationException("There's no way I'm starting up - no sir...");
        }

        public override RedirectInfo Info
        {
            get { return _info; }
        }
    }
}
