/*
 * Snarl redirect that passes notifications on to Pushover through schemes kept in a JSON settings
 * file. Open fills in the redirect's description and loads pushover.json into _settings, with an
 * empty scheme list if the file is missing or unreadable. Schemes and Send both read that list, so
 * Open must run before either of them. The web admin handlers add, edit, update, test and delete
 * entries in the same list and call writeSettings after each change, so the file on disk follows
 * what is in memory. Each scheme's own Send does the delivery, using the shared base URL.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Drawing;
using System.Web;

using Newtonsoft.Json;



namespace Snarl50.Redirects
{
    public class Pushover : Redirect
    {
        /// <summary>
        /// Filled in by Open and returned unchanged by Info; the home page also uses its IconPath
        /// as the image for every scheme entry.
        /// </summary>
        private RedirectInfo _info;
        /// <summary>
        /// Set by Open and not null after it runs; holds the base URL and the scheme list that
        /// sending and every admin handler share.
        /// </summary>
        private PushoverSettings _settings;


        public override bool Open()
        {

            _info = new RedirectInfo();
            _info.BuildDate = new DateTime(2018, 5, 26);
            _info.IconPath = Melon.FilesAndFolders.GetCurrentDirectory() + "redirect\\pushover.png";
            _info.Copyright = "Copyright © 2018 full pellario products";
            _info.Summary = "Sends notifications to your Pushover account";
            _info.Flags = RedirectFlags.SupportsWebAdmin |
                          RedirectFlags.SupportsArgV;
            _info.Name = "Pushover";
            _info.SupportEmail = "";
            _info.SupportURL = "http://snarl.syvodex.net/";
            _info.Version = new Version(5, 0, 0);

            // Any failure reading or parsing the file is swallowed and leaves _settings null, so
            // the fallbacks below take over and a run with no file starts with no schemes.
            try
            {
                string s = File.ReadAllText(SnarlGlobals.GetSettingsPath() + "pushover.json");
                _settings = JsonConvert.DeserializeObject<PushoverSettings>(s);
            }
            catch
            {
            }
            if (_settings == null) _settings = new PushoverSettings();
            // The JSON may leave out the Schemes array, and a null list would break every later
            // Find, Add and foreach over it.
            if (_settings.Schemes == null) _settings.Schemes = new List<PushoverSchemeSettings>();

            return true;
        }


        public override void Close()
        {
            base.Close();
        }


        public override RedirectInfo Info
        {
            get { return _info; }
        }


        public override void ArgsReceived(string[] argv, StdOut stdOut)
        {
            // The name, version and build-date banner is printed only when no arguments are given;
            // arguments are otherwise ignored.
            if (argv.Length == 0)
            {

                stdOut.SetColours(Color.FromArgb(94, 181, 104), Color.White);
                stdOut.Print(string.Format("\r\n\r\n{0} Redirect {1:0.00}", _info.Name, _info.Version));
                stdOut.Print(string.Format("\r\nBuilt on: {0:dd MMM yy}", _info.BuildDate));
                stdOut.Print("\r\n");
            }

            // The prompt is printed in every case, so the console is ready for the next input.
            stdOut.Print("\r\n$ ");
        }


        public override List<Scheme> Schemes
        {
            get
            {
                // Builds a new list on each read, one Scheme per stored entry, with the stored
                // Guid as the id that Send later receives as schemeId.
                List<Scheme> list = new List<Scheme>();

                foreach (PushoverSchemeSettings s in _settings.Schemes)
                {
                    list.Add(new Scheme(s.Guid, s.Name, "Send to my " + s.Name + " Pushover inbox"));
                }

                return list;
            }
        }



        public override SnarlSupport.SnarlStatusCodes Send(NotificationInfo notification, string schemeId)
        {
            SnarlSupport.SnarlStatusCodes result = SnarlSupport.SnarlStatusCodes.NotInitialised;

            // The reserved test id gets NotImplemented without looking at the settings; tests from
            // the admin page go through testScheme instead.
            if (schemeId == "___test___")
            {
                return SnarlSupport.SnarlStatusCodes.NotImplemented;
            }


            // Find returns the first entry whose Guid matches, or null, which leads to
            // SchemeNotFound below.
            PushoverSchemeSettings scheme = _settings.Schemes.Find(r => r.Guid == schemeId);

            if (scheme != null)
            {
                string source = "";
                // The source header is optional: if reading x-source throws, the exception is
                // caught and source stays empty.
                try
                {
                    source = notification.XHeaders["x-source"];
                }
                catch { }


                // The app token and user key come from the matched scheme, while the base URL is
                // shared by all schemes; the scheme's status code goes straight back to the
                // caller.
                result = scheme.Send(_settings.BaseUrl,
                                     scheme.AppToken,
                                     scheme.UserKey,
                                     notification.Title,
                                     notification.Text,
                                     notification.Priority,
                                     notification.Callback,
                                     notification.Icon(IconTypes.Url),
                                     source);

            }
            else
            {
                SnarlGlobals.Debug(string.Format("Pushover.Send(): scheme {0} not found", schemeId));
                result = SnarlSupport.SnarlStatusCodes.SchemeNotFound;
            }


            return result;
        }



        public override HtmlContent HandleWebAdminRequest(WebAdminRequest request)
        {
            // An unknown command falls through to the home page, which lists the schemes.
            switch (request.Command)
            {
                // add new scheme
                case "add":
                    return mgmtAddNew();


                // edit a scheme
                case "edit":
                    return mgmtEdit(request.Parameters);


                // test scheme
                case "test":
                    return testScheme(request.Parameters);


                // update scheme settings
                case "update":
                    return mgmtUpdate(request.Parameters);


                // delete scheme
                case "delete":
                    return mgmtDelete(request.Parameters);
            }


            return mgmtHomePage();

        }


        private HtmlContent mgmtUpdate(Dictionary<string, string> parameters)
        {
            // Update reads the scheme id from "guid", the hidden field that mgmtEdit writes into
            // its form; the other handlers read it from "scheme".
            if (!parameters.ContainsKey("guid")) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing);

            // try and find the matching scheme
            PushoverSchemeSettings scheme = _settings.Schemes.Find(r => r.Guid == parameters["guid"]);
            if (scheme == null) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound);

            // Each posted field is applied in turn and the text fields are URL-decoded. Keys not
            // listed here, guid among them, are only logged.
            foreach (var p in parameters)
            {
                switch (p.Key)
                {
                    case "name":
                        scheme.Name = HttpUtility.UrlDecode(p.Value);
                        break;

                    case "appToken":
                        scheme.AppToken = HttpUtility.UrlDecode(p.Value);
                        break;

                    case "userKey":
                        scheme.UserKey = HttpUtility.UrlDecode(p.Value);
                        break;

                    case "sourceFormat":
                        // On a value that doesn't parse, TryParse stores the enum's default value
                        // in SourceFormat rather than keeping the old one.
                        Enum.TryParse(p.Value, out scheme.SourceFormat);
                        break;

                    default:
                        SnarlGlobals.Debug("Pushover.updateScheme(): unknown: " + p.Key);
                        break;
                }
            }

            // Saved once, after all fields are applied; a failed write is only logged, and the
            // saving page is still returned.
            writeSettings();

            return new HtmlContent("<h2>Saving...</h2>", "~", HtmlContent.HttpStatusCodes.Success);
        }


        private HtmlContent testScheme( Dictionary<string, string> parameters)
        {
            if (!parameters.ContainsKey("scheme")) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing);

            // try and find the matching scheme
            PushoverSchemeSettings scheme = _settings.Schemes.Find(r => r.Guid == parameters["scheme"]);
            if (scheme != null)
            {
                SnarlGlobals.Debug("sending test...");
                // Sends a fixed sample message at priority 0 with the scheme's own token and key,
                // so success shows the stored credentials work.
                SnarlSupport.SnarlStatusCodes result = scheme.Send(_settings.BaseUrl,
                                  scheme.AppToken,
                                  scheme.UserKey,
                                  "Scheme test",
                                  "This is a test of the " + scheme.Name + " scheme",
                                  0,
                                  "http://snarl.syvodex.net/",
                                  "http://www.syvodex.net/callback/snarl.png",
                                  "[ Snarl ]");

                if (result == SnarlSupport.SnarlStatusCodes.Success)
                {
                    // A 204 reply has no body; any status other than Success becomes a
                    // RedirectFailure error response.
                    return new HtmlContent(204);
                }
                else
                {
                    return ManagementServer.ErrorResponse(AdminServerErrors.RedirectFailure);
                }
                    
            } 
            return ManagementServer.ErrorResponse(AdminServerErrors.NotFound);
        }



        private HtmlContent mgmtDelete(Dictionary<string, string> parameters)
        {
            if (!parameters.ContainsKey("scheme")) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing);

            // try and find the matching scheme
            PushoverSchemeSettings scheme = _settings.Schemes.Find(r => r.Guid == parameters["scheme"]);
            if (scheme == null) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound);


            // Removes the instance found above and saves the shorter list; its id no longer
            // resolves in Send or in the admin handlers.
            _settings.Schemes.Remove(scheme);
            writeSettings();

            return new HtmlContent("<h2>Deleting scheme...</h2>", "~", HtmlContent.HttpStatusCodes.Success);
        }



        private HtmlContent mgmtEdit(Dictionary<string, string> parameters)
        {
            if (!parameters.ContainsKey("scheme")) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing);

            // try and find the matching scheme
            PushoverSchemeSettings scheme = _settings.Schemes.Find(r => r.Guid == parameters["scheme"]);
            if (scheme == null) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound);


            StringBuilder html = new StringBuilder();
            html.Append("<center><h3>Edit Scheme</h3><table width='90%'><form action='~update'>");

            // signal the server which scheme we're editing
            html.Append("<input type='hidden' name='guid' value='" + scheme.Guid + "'>");

            // scheme name
            html.Append(HtmlHelpers.Mk2.Text("name", "Name", scheme.Name, "", 10));

            // These field names must match the keys that mgmtUpdate switches on (name, appToken,
            // userKey, sourceFormat), or edits are only logged and dropped.
            html.Append(HtmlHelpers.Mk2.Text("appToken", "App Token", scheme.AppToken, "", 10));
            html.Append(HtmlHelpers.Mk2.Text("userKey", "User Key", scheme.UserKey, "", 10));


            // Each display text maps to a SourceFormat member name, which mgmtUpdate parses back;
            // the current value's name picks the selected entry.
            Dictionary<string, string> list = new Dictionary<string, string>();
            list.Add("Disabled", "Off");
            list.Add("In-line", "Inline");
            list.Add("After message text", "AfterMessage");

            html.Append(HtmlHelpers.Mk2.List("sourceFormat", "X-Source Handling", list, scheme.SourceFormat.ToString(), ""));

            html.Append( HtmlHelpers.Mk2.SaveButton );

            html.Append("</form>");
            html.Append(HtmlHelpers.Mk2.Info("", "", ""));
            // Test and Delete are plain links that carry the scheme id in the "scheme" parameter
            // read by testScheme and mgmtDelete.
            html.Append(HtmlHelpers.Mk2.Info($"<a href='~test?scheme={scheme.Guid}'>Test</a>", "", ""));
            html.Append(HtmlHelpers.Mk2.Info("", "", ""));
            html.Append(HtmlHelpers.Mk2.Warn($"<a href='~delete?scheme={scheme.Guid}'>Delete</a>", "", ""));

            html.Append("</table></center>");

            return new HtmlContent(html.ToString(), "", HtmlContent.HttpStatusCodes.Success);
        }



        private HtmlContent mgmtHomePage()
        {
            StringBuilder html = new StringBuilder();

            // Start the page
            html.Append("<center><h2>Pushover Settings</h2>");
            html.Append("<table width='90%'>");



            html.Append(HtmlHelpers.Mk2.Header("Schemes"));
            html.Append(HtmlHelpers.Mk2.Info("<a href='~add'><a href='~add'><img src='/img/add.png' width='48' height='48'></a>", "Add new...", ""));


            // now add an entry for each scheme
            foreach (PushoverSchemeSettings scheme in _settings.Schemes)
            {
                // Each entry links to its edit page by Guid and is labelled with the scheme's
                // SafeName.
                html.Append( HtmlHelpers.Mk2.Info($"<a href='~edit?scheme={scheme.Guid}'><img src='/imx/{_info.IconPath}' width='48' height='48'></a>",
                                                  scheme.SafeName(),
                                                  "")
                             );
            }


            // Finish up
            html.Append("</table></center>");


            return new HtmlContent(html.ToString(), "", HtmlContent.HttpStatusCodes.Success);
        }



        private HtmlContent mgmtAddNew()
        {
            // A new scheme starts with placeholder token and key text and is saved at once; the
            // reply then points the browser to the edit page for its Guid.
            PushoverSchemeSettings newScheme = new PushoverSchemeSettings("New scheme", "(enter your application token here)", "(enter your user key here)");
            _settings.Schemes.Add(newScheme);
            writeSettings();


            return new HtmlContent("<h2>Creating scheme...</h2>", "~edit?scheme=" + newScheme.Guid, HtmlContent.HttpStatusCodes.Success);
        }





        private void writeSettings()
        {
            try
            {
                // Serialises the whole settings object, base URL included, over pushover.json; any
                // exception is logged and swallowed, so callers never learn that a save failed.
                string json = JsonConvert.SerializeObject(_settings);
                File.WriteAllText(SnarlGlobals.GetSettingsPath() + "pushover.json", json);
            }
            catch (Exception e)
            {
                SnarlGlobals.Debug("Pushover.writeSettings(): " + e.Message);
            }
        }
    }
}
