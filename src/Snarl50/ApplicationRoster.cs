/*
 * Keeps the in-memory list of registered applications and handles adding, updating, finding,
 * unregistering and deleting them. Start must run first: it loads the persisted registrations from
 * the master settings, then registers Snarl's own application and the Subscription Manager with
 * fresh random passwords. The Register overloads and the Find methods all search the same list,
 * mostly by signature, and the Register overloads re-sort it by title after a successful add or
 * update. The management web pages and the console command read and change the list through these
 * same members. Stop only clears leftover temporary files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SnarlShared;
using Snarl50.Objects;
using Newtonsoft.Json;
using System.Drawing;
using System.Diagnostics;
using Melon;
using System.Reflection;
using Melon.Encoders;
using SnarlSupport;
using Melon.Crypto;
using System.Security.Cryptography;

namespace Snarl50
{
    public class ApplicationRoster
    {
        /// <summary>
        /// Counter behind GetNextToken; it starts at 400 and grows by 4 per call.
        /// </summary>
        int _nextToken;

        public ApplicationRoster()
        {
            _nextToken = 400;

            // Creates the per-user "snarl" folder under the system temp path; CreateDirectory does
            // nothing if the folder already exists.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetTempPath()+"snarl");
        }
        List<Registration> _appsList = new List<Registration>();
        public void Start()
        {
            foreach (AppSettingsPack pack in SnarlGlobals.MasterSettings.Registrations)
            {
                // Each persisted settings pack becomes an App. These are added without the checks
                // or notification that Register applies.
                App ar = new App(pack);


                _appsList.Add(ar);
            }

            //  create our own 'application'
            SnarlGlobals.SnarlPassword = CryptoHelpers.GetRandomPassword(32);

            Request reg = new Request(SnarlGlobals.Version.Win32IPCVersion);


            reg.Add("app-sig", SpecialSignatures.Snarl);
            reg.Add("app-title", "Snarl");
            reg.Add("password", SnarlGlobals.SnarlPassword);
            reg.Add("icon", System.IO.Directory.GetCurrentDirectory() + @"\etc\icons\snarl.png");

            reg.Add("hint", "Handles Snarl's own internal notifications");
            reg.Add("version", SnarlGlobals.FullReleaseName);


            // On success the out argument stores the registration straight into the global
            // SnarlApp field. If registration fails, the events below are never added.
            if (Register(reg, out SnarlGlobals.SnarlApp, RegistrationTypes.Application).Success)
            {
                List<OxideEventContent> snarlEvents = new List<OxideEventContent>();
                snarlEvents.Add(new OxideEventContent(
                    SNARL_MISC_BITS.SNARL_CLASS_WELCOME, "Welcome Message", "the welcome message appears"));
                snarlEvents.Add(new OxideEventContent(
                    SNARL_MISC_BITS.SNARL_CLASS_APP, "Application Registrations", "applications register and unregister"));
                snarlEvents.Add(new OxideEventContent(
                    SpecialEventClasses.AnonymousLocalNotification, "Anonymous Local Notifications", "an anonymous notification is received from this computer"));
                snarlEvents.Add(new OxideEventContent(
                    SpecialEventClasses.AnonymousRemoteNotification, "Anonymous Remote Notifications", "an anonymous notification is received from a different computer"));
                snarlEvents.Add(new OxideEventContent(
                    SNARL_MISC_BITS.SNARL_CLASS_GENERAL, "Other Notifications", "general stuff happens"));
                snarlEvents.Add(new OxideEventContent(
                    SNARL_MISC_BITS.SNARL_CLASS_DEBUG, "Debug Notifications", "things worthy of developer note occur"));

                SnarlGlobals.SnarlApp.PrivateAddEvents(snarlEvents);

            }

            // The Subscription Manager gets its own random password and registration, built the
            // same way as Snarl's own one above.
            SnarlGlobals.SubsManagerAppPassword = CryptoHelpers.GetRandomPassword(32);

            reg = new Request(SnarlGlobals.Version.Win32IPCVersion);


            reg.Add("app-sig", SpecialSignatures.SubscriptionManager);
            reg.Add("app-title", "Subscription Manager");
            reg.Add("password", SnarlGlobals.SubsManagerAppPassword);
            reg.Add("icon", System.IO.Directory.GetCurrentDirectory() + @"\etc\icons\subsmgr.png");

            reg.Add("hint", "Handles notifications forwarded to Snarl");
            reg.Add("version", "5.0");

            if (Register(reg, out SnarlGlobals.SubsManagerApp, RegistrationTypes.Application).Success)
            {
                List<OxideEventContent> snarlEvents = new List<OxideEventContent>();
                snarlEvents.Add(new OxideEventContent(
                    SpecialEventClasses.AnonymousForwardedNotification, "Anonymous Forwarded Notifications", "an anonymous forwarded notification is received"));

                SnarlGlobals.SubsManagerApp.PrivateAddEvents(snarlEvents);

            }
        }


        /// <summary>
        /// Removes temporary files whose names start with "s-" or "sub-" from the snarl temp
        /// folder. A file that cannot be deleted is skipped, so one locked file does not stop the
        /// rest.
        /// </summary>
        public void Stop()
        {
            string tempPath = Pellario64.GetTempPath() + "snarl";

            DirectoryInfo di = new DirectoryInfo(tempPath);

            foreach (System.IO.FileInfo fi in di.GetFiles())
            {
                if (fi.Name.StartsWith("s-") || fi.Name.StartsWith("sub-"))
                {
                    try
                    {
                        fi.Delete();
                    }
                    catch (Exception)
                    { }

                }
            }
        }

        public List<Registration> AppsList
        {
            get { return _appsList; }
        }

        /// <summary>
        /// The counter is raised before it is returned, so the first call gives 404, the next 408,
        /// and so on.
        /// </summary>
        public int GetNextToken()
        {
            _nextToken += 4;

            return _nextToken;
        }

        /// <summary>
        /// Lists every registration that is not protected, each as an OxideRegistrationInfo. It
        /// reads the global AppRoster rather than this instance's own list.
        /// </summary>
        public List<OxideRegistrationInfo> AsOxideList
        {
            get
            {

                List<OxideRegistrationInfo> list = new List<Snarl50.Objects.OxideRegistrationInfo>();
                foreach (Registration ar in SnarlGlobals.AppRoster.AppsList)
                {
                    if (!ar.IsProtected)
                    {
                        list.Add(new OxideRegistrationInfo(ar));
                    }
                }
                return list;
            }
        }

        /// <summary>
        /// Protected registrations are ignored. The settings are only rewritten when a matching
        /// persisted pack is found by guid. The registration is removed from the in-memory list
        /// either way.
        /// </summary>
        public void DeleteRegistration(Registration ar)
        {
            if (ar.IsProtected) return;
            AppSettingsPack app = SnarlGlobals.MasterSettings.Registrations.Find(r => r.Guid == ar.guid);

            if (app != null)
            {
                SnarlGlobals.MasterSettings.Registrations.Remove(app);
                SnarlGlobals.WriteSettings();

            }

            _appsList.Remove(ar);


        }

        /// <summary>
        /// Registers or updates an app described by Oxide content and metadata. The lookup key is
        /// meta.AppId, compared with each registration's Signature.
        /// </summary>
        public SnarlResult Register(OxideRegistrationContent content, RegistrationMetadata meta, out Registration app)
        {
            app = null;

            // When only secure apps are allowed, a registration without a password is refused
            // before any lookup.
            if (SnarlGlobals.Settings.OnlyAllowSecureApps && String.IsNullOrEmpty(meta.Password))
            {
                return new SnarlResult(SnarlStatusCodes.AccessDenied, "Password must be provided");
            }
            else if (String.IsNullOrEmpty(content.Title.Trim()) || String.IsNullOrEmpty(meta.AppId.Trim()))
            {
                return new SnarlResult(SnarlStatusCodes.ArgMissing, "Missing Title from RegistrationContent and/or AppId from URI");
            }

            SnarlResult output = new SnarlResult();

            app = _appsList.Find(r => r.Signature == meta.AppId);

            if (app == null)
            {
                app = new App(content, meta);

                _appsList.Add(app);
                app.IsNew = true;

                // Tells the user about the new app. The notification carries a "sys:block:"
                // reference to the app's guid together with a "Mute" label.
                SnarlGlobals.DoSnarlNotification(
                    "New Application Registered", String.Format("{0} registered with Snarl", app.Title.Quotify()), app.Icon,
                    "", "sys:block:" + app.guid.ToString(), "Mute"
                    );

                string msg = String.Format("Application '{0}' registered successfully{1}", meta.AppId, app.IsSecure ? "" : ", however no password was provided - it is strongly recommended to include a password when registering an application with Snarl");
                output = new SnarlResult(SnarlStatusCodes.Created, msg);


            }
            else // found existing entry
            {
                // An existing registration can only be changed with its password. On failure the
                // method returns at once, so the list is neither updated nor re-sorted.
                output = app.ValidatePassword(meta);

                if (!output.Success)
                {
                    return output;
                }

                app.IsNew = false;
                app.UpdateRegistrationInfo(content, meta);
                string msg = String.Format("Application '{0}' updated successfully{1}", meta.AppId, app.IsSecure ? "" : ", however no password was provided - it is strongly recommended to include a password when registering an application with Snarl");
                output = new SnarlResult(SnarlStatusCodes.Updated, msg);


            }

            //  sort the list of registrations


            _appsList.Sort(delegate (Registration x, Registration y)
            {
                return x.Title.CompareTo(y.Title);
            });

            return output;
        }

        /// <summary>
        /// Registers or updates an app from a raw request. Start uses it for the built-in apps.
        /// Unlike the other overload, it reports plain Success for a new app and returns the app's
        /// token in the result.
        /// </summary>
        public SnarlResult Register(Request request, out App app, RegistrationTypes type = RegistrationTypes.Application)
        {
            app = null;

            if (SnarlGlobals.Settings.OnlyAllowSecureApps && String.IsNullOrEmpty(request.Password))
            {
                return new SnarlResult(SnarlStatusCodes.AccessDenied, "Password must be provided");
            }
            else if (String.IsNullOrEmpty(request.AppTitle.Trim()) || String.IsNullOrEmpty(request.AppSignature.Trim()))
            {
                return new SnarlResult(SnarlStatusCodes.ArgMissing, "Missing title and/or app-id");
            }

            SnarlResult output = new SnarlResult();

            Registration existing = _appsList.Find(r => r.Signature == request.AppSignature);

            // The "as" cast gives null when the match is not an App. In that case app stays null
            // and the branch below creates a new App.
            if (existing != null) try { app = existing as App; } catch (Exception) { }

            if (app == null)
            {
                app = new App(request, type);

                _appsList.Add(app);
                app.IsNew = true;
                SnarlGlobals.DoSnarlNotification(
                    "New Application Registered", String.Format("{0} registered with Snarl", request.AppTitle.Quotify()), app.Icon,
                    "", "sys:block:" + app.guid.ToString(), "Mute"
                    );

                output.StatusCode = SnarlStatusCodes.Success;

            }
            else // found existing entry
            {
                // Turns the request into the metadata and content that ValidatePassword and
                // UpdateRegistrationInfo expect.
                RegistrationMetadata meta = new RegistrationMetadata(request);
                OxideRegistrationContent content = new OxideRegistrationContent(request);

                output = app.ValidatePassword(meta);

                if (!output.Success)
                {
                    return output;
                }

                app.IsNew = false;
                app.UpdateRegistrationInfo(content, meta);
            }

            // Both the new and the updated path return the app's token.
            output.Token = app.Token;

            //  sort the list of registrations


            _appsList.Sort(delegate (Registration x, Registration y)
            {
                return x.Title.CompareTo(y.Title);
            });

            return output;
        }

        /// <summary>
        /// Finds the app through Find, which checks the token or signature and the password. On
        /// success it clears the app's token, so later token lookups no longer match it.
        /// </summary>
        public SnarlStatusCodes Unregister(Request request, out Registration app)
        {
            app = null;

            string password = request.SafeGetValue("password", "");
            SnarlStatusCodes result = Find(request, out app);

            if (result == SnarlStatusCodes.Success)
            {
                app.ClearToken();
            }

            return result;
        }


        /// <summary>
        /// Deletes a registration by app id. Because it goes through FindByAppId, protected apps
        /// and wrong passwords are refused. On success the app's stored settings are removed and it
        /// is dropped from the list.
        /// </summary>
        public SnarlResult DeleteRegistration(string appId, string password)
        {

            Registration app = null;
            SnarlResult output = FindByAppId(appId, password, out app);

            if (output.Success)
            {
                app.DeleteRegistrationSettings();
                _appsList.Remove(app);

            }


            return output;


        }

        /// <summary>
        /// The checks run in this order: missing id, not registered, protected, wrong password. The
        /// out argument is set whenever the app is found, even when the result is a failure.
        /// </summary>
        public SnarlResult FindByAppId(string appId, string password, out Registration app)
        {
            app = null;

            if (String.IsNullOrEmpty(appId))
            {
                return new SnarlResult(SnarlStatusCodes.ArgMissing, "Missing AppId");
            }

            app = _appsList.Find(r => r.Signature == appId);

            if (app == null)
            {
                return new SnarlResult(SnarlStatusCodes.NotRegistered, String.Format("Application '{0}' not registered", appId));
            }
            else if (app.IsProtected)
            {
                return new SnarlResult(SnarlStatusCodes.AccessDenied);
            }
            else if (app.PasswordMatches(password) == true)
            {
                return new SnarlResult(SnarlStatusCodes.Success);
            }
            else
            {
                return new SnarlResult(SnarlStatusCodes.AuthenticationFailure, "Incorrect password");


            }

        }


        /// <summary>
        /// Works like FindByAppId, but matches on the registration's guid and compares passwords
        /// with plain string equality.
        /// </summary>
        public SnarlResult FindByGuid(string guid, string password, out Registration app)
        {
            app = null;

            if (String.IsNullOrEmpty(guid))
            {
                return new SnarlResult(SnarlStatusCodes.ArgMissing, "Missing guid");
            }

            app = _appsList.Find(r => r.guid == guid);

            if (app == null)
            {
                return new SnarlResult(SnarlStatusCodes.NotRegistered, String.Format("Application '{0}' not registered", guid));
            }
            else if (app.IsProtected)
            {
                return new SnarlResult(SnarlStatusCodes.AccessDenied);
            }
            else if (app.Password == password)
            {
                return new SnarlResult(SnarlStatusCodes.Success);
            }
            else
            {
                return new SnarlResult(SnarlStatusCodes.AuthenticationFailure, "Incorrect password");


            }

        }

        /// <summary>
        /// Identifies the app by the request's token when it is positive; otherwise by its
        /// signature. If neither is given it returns ArgMissing. For example, token 404 with any
        /// signature searches by token only.
        /// </summary>
        public SnarlStatusCodes Find(Request request, out Registration app)
        {
            app = null;

            if (request.Token > 0)
            {
                if (!PrivateFindByToken(request.Token, out app))
                {
                    return SnarlStatusCodes.NotRegistered;
                }
            }
            else if (request.AppSignature != "")
            {
                if (!PrivateFindBySignature(request.AppSignature, out app))
                {
                    return SnarlStatusCodes.NotRegistered;
                }
            }
            else
            {
                return SnarlStatusCodes.ArgMissing;
            }

            // Once found, the app's password must equal the request's password exactly.
            if (app.Password == request.Password)
            {
                return SnarlStatusCodes.Success;
            }

            return SnarlStatusCodes.AuthenticationFailure;
        }


        /// <summary>
        /// These Private lookups only report whether a match exists. They do no password or
        /// protection checks, so callers must enforce those.
        /// </summary>
        public bool PrivateFindByGuid(string guid, out Registration app)
        {
            app = _appsList.Find(r => r.guid == guid);

            return (app != null);
        }



        public bool PrivateFindByToken(int token, out Registration app)
        {
            app = _appsList.Find(r => r.Token == token);

            return (app != null);
        }


        public bool PrivateFindBySignature(string signature, out Registration app)
        {
            app = _appsList.Find(r => r.Signature == signature);

            return (app != null);
        }




        /// <summary>
        /// Handles management URLs where Path[1] is the app guid and Path[2] the action; "do" also
        /// needs the command in Path[3]. Fewer than three parts, an unknown guid or an unknown
        /// action returns an error page.
        /// </summary>
        public HtmlContent MgmtAppPage(Melon.WebHttpUtility.Uri uri)
        {

            if (SnarlGlobals.Env.Admin.HideAppsPage) return ManagementServer.ErrorResponse(AdminServerErrors.NotAuthorised);
            if (uri.Path.Count < 3) { return ManagementServer.ErrorResponse(AdminServerErrors.InvalidQuery); };
            Registration ar = SnarlGlobals.AppRoster.AppsList.Find(r => r.guid == uri.Path[1]);
            if (ar == null) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound);

            switch (uri.Path[2])
            {
                case "authorise":
                    ar.SetAuthorised(true);
                    // The title is HTML-encoded because it comes from the registering app.
                    return new HtmlContent(String.Format("<h2>Enabling {0}...</h2>", System.Net.WebUtility.HtmlEncode(ar.Title)), "/apps");
                case "unauthorise":
                    ar.SetAuthorised(false);
                    return new HtmlContent(String.Format("<h2>Muting {0}...</h2>", System.Net.WebUtility.HtmlEncode(ar.Title)), "/apps");
                case "show":
                    return new HtmlContent(ar.MgmtInfoPage);
                case "do":
                    // "do" without exactly four path parts falls out of the switch to the
                    // InvalidQuery error below.
                    if (uri.Path.Count == 4)
                    {
                        ar.MgmtSendCommand(uri.Path[3]);
                        return new HtmlContent(204);
                    }
                    break;
                case "quit":
                    ar.Quit();
                    return new HtmlContent("<h2>Asking " + System.Net.WebUtility.HtmlEncode(ar.Title) + " to close...</h2>", "/apps");
                case "delete":
                    if (SnarlGlobals.Env.Admin.InhibitDeletingRegistrations) return ManagementServer.ErrorResponse(AdminServerErrors.NotAuthorised);
                    // For a protected registration DeleteRegistration does nothing, yet the
                    // "Deleting" page is still returned.
                    SnarlGlobals.AppRoster.DeleteRegistration(ar);
                    return new HtmlContent("<h2>Deleting " + System.Net.WebUtility.HtmlEncode(ar.Title) + " registration...</h2>", "/apps");

                case "configure":
                    return ar.GuiSettings(uri.Path);
                case "update":
                    return ar.MgmtSaveSettings(uri);

                default:
                    return ManagementServer.ErrorResponse(AdminServerErrors.InvalidQuery);

            }
            return ManagementServer.ErrorResponse(AdminServerErrors.InvalidQuery);




        }


        /// <summary>
        /// Builds the applications table from each entry of type Application or Extension. If none
        /// qualify, a single "None" row is shown.
        /// </summary>
        public HtmlContent MgmtAppsPage
        {
            get
            {
                if (SnarlGlobals.Env.Admin.HideAppsPage) return ManagementServer.ErrorResponse(AdminServerErrors.NotAuthorised);
                StringBuilder s = new StringBuilder();
                foreach (App ar in _appsList)
                {
                    if (ar.Type == RegistrationTypes.Application || ar.Type == RegistrationTypes.Extension)
                    {
                        s.Append(ar.MgmtSummary);
                    }
                }
                if (s.Length == 0) s.Append("<tr><td class='c'>None</td></tr>");
                StringBuilder page = new StringBuilder();

                page.Append("<h2>Applications</h2>");

                page.Append("<center><table>");

                page.Append(@"<tr><td colspan='2' class='b'>The following applications are registered with Snarl.  This means they can generate notifications, so long as they've not been muted.</td></tr>");

                page.Append(s.ToString());
                page.Append("</table></center>");

                return new HtmlContent(page.ToString());
            }
        }

        /// <summary>
        /// Handles the console command "reg &lt;id|index&gt; [show]". The first argument, the
        /// command word itself, is removed first.
        /// </summary>
        public void ConsoleDoReg(List<String> args)
        {
            args.RemoveAt(0);

            if (args.Count == 0)
            {
                SnarlGlobals.Con.Print("reg <id|index> [show]");
                return;
            }


            Registration ar = null;

            // A value that is not a number comes back as -1 and is then looked up by signature,
            // and failing that by title. A number is used as a position in the title-sorted list;
            // for example "0" picks the first app by title.
            int index = Melon.Goodies.StringToNumber(args[0], -1);

            if (index == -1)
            {
                ar = _appsList.Find(r => r.Signature == args[0]);
                if (ar == null)
                {
                    ar = _appsList.Find(r => r.Title == args[0]);
                }
            }
            else if (index < _appsList.Count)
            {
                ar = _appsList[index];

            }

            if (ar == null)
            {

                SnarlGlobals.Con.Error(SnarlGlobals.Con.ConsoleErrors.NotFound);
            }
            else
            {
                // The remaining arguments, still starting with the id or index, are passed on to
                // the registration's own console handler.
                ar.ConsoleMain(args);
            }


        }
    }
}
