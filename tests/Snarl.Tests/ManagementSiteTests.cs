/*
 * Tests the management web site of the running program over HTTP on the fixture's admin port: each
 * page answers, images are served as PNG only from the site's own folders or an app's named icon,
 * settings forms save to settings.json and show the value back, bad paths give the error page, and
 * sysadmin flags hide and refuse pages. Fetch returns status, content type and body even for error
 * responses, and Page asserts a 200. Tests that change settings, the admin port or sysadmin flags
 * restore them in finally blocks. One test starts an AsyncWebServer of its own.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Snarl50;
using Xunit;

namespace Snarl.Tests
{
    // The management web site (AsyncWebServer + AdminServerHandler) of the running program, through HTTP.
    [Collection("snarl")]
    public class ManagementSiteTests
    {
        private readonly SnarlFixture _snarl;

        public ManagementSiteTests(SnarlFixture snarl) { _snarl = snarl; }

        /// <summary>
        /// Returns status, content type and body of one GET, including for HTTP error statuses.
        /// </summary>
        private static (int status, string type, byte[] body) Fetch(int port, string path)
        {
            var rq = (HttpWebRequest)WebRequest.Create("http://localhost:" + port + path);
            rq.Timeout = 20000;
            HttpWebResponse rs;
            try { rs = (HttpWebResponse)rq.GetResponse(); }
            catch (WebException e) when (e.Response != null) { rs = (HttpWebResponse)e.Response; }
            using (rs)
            using (var ms = new MemoryStream())
            {
                rs.GetResponseStream().CopyTo(ms);
                return ((int)rs.StatusCode, rs.ContentType, ms.ToArray());
            }
        }

        private string Page(string path)
        {
            // Every page, including the error page, is expected to come back with status 200.
            var r = Fetch(_snarl.AdminPort, path);
            Assert.Equal(200, r.status);
            return System.Text.Encoding.UTF8.GetString(r.body);
        }

        /// <summary>
        /// Reads settings.json afresh and picks a value by dotted path, such as
        /// "Config.Admin.MgmtServerPort".
        /// </summary>
        private JToken Setting(string path) => JObject.Parse(File.ReadAllText(Path.Combine(_snarl.SettingsFolder, "settings.json"))).SelectToken(path);

        [Theory]
        [InlineData("/", "Welcome to Snarl!")]
        [InlineData("/plugins", "<h2>Plugins</h2>")]
        [InlineData("/cfg", "<h2>Settings</h2>")]
        [InlineData("/settings/osd", "<h2>OSD Settings</h2>")]
        [InlineData("/apps", "<h2>Applications</h2>")]
        [InlineData("/history", "Replay")]
        [InlineData("/missed", "<h2>Missed Notifications</h2>")]
        [InlineData("/rules", "rule/create")]
        [InlineData("/addons", "<h2>Extensions</h2>")]
        [InlineData("/redirects", "<h2>Redirect Plugins</h2>")]
        [InlineData("/network", "<h2>Network</h2>")]
        [InlineData("/network/listeners", "/network/listeners/add")]
        [InlineData("/network/transports", "/imx/")]
        public void EachPageAnswersWithItself(string path, string expected)
        {
            // Each page is recognised by text only it contains.
            Assert.Contains(expected, Page(path));
        }

        [Fact]
        public void WelcomePageShowsTheOverviewAndRebootTellsTheOsd()
        {
            // /rebootosd restarts the OSD and answers with the welcome page.
            string page = Page("/rebootosd");
            // The welcome page shows the number of registered applications in the roster.
            Assert.Contains("Registered applications<br><b>" + SnarlGlobals.AppRoster.AppsList.Count + "</b>", page);
            Assert.Contains("<font class='ok'><b>Running</b></font> [ <a href='/rebootosd'>", page);
            Assert.Contains("href='/quit'", page);
            // The restart leaves its mark as the last text in the OSD log.
            Assert.EndsWith("rx", _snarl.ReadOsdLog().TrimEnd());
        }

        [Theory]
        [InlineData("/img/snarl.png")]
        [InlineData("/img:ext/scheduled%20tasks.png")]
        [InlineData("/imx/{0}etc\\icons\\snarl.png")]
        [InlineData("/imx/no/such/file.png")]
        public void ImagesComeFromTheProgramFolderAsPng(string path)
        {
            // {0} is replaced by the program folder, so the /imx/ case asks for an absolute path;
            // even a file that does not exist comes back as a PNG.
            var r = Fetch(_snarl.AdminPort, string.Format(path, Melon.FilesAndFolders.GetCurrentDirectory()));
            Assert.Equal((200, "image/png"), (r.status, r.type));
            // The first four bytes of the PNG file signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, r.body.Take(4));
        }

        // a file in no folder the site serves from comes back as the missing icon, until an app names it as its icon
        [Fact]
        public void ImagesOutsideTheSitesFoldersAreTheMissingIconUntilAnAppNamesThem()
        {
            // A new 3x3 PNG two folders above the program folder, outside every folder the site
            // serves, with a random name.
            string file = Path.GetFullPath(Path.Combine(Melon.FilesAndFolders.GetCurrentDirectory(), "..", "..", "icon-" + Guid.NewGuid().ToString("N") + ".png"));
            using (var b = new System.Drawing.Bitmap(3, 3))
                b.Save(file, System.Drawing.Imaging.ImageFormat.Png);
            try
            {
                byte[] missing = Fetch(_snarl.AdminPort, "/imx/no/such/file.png").body;
                // An absolute path outside the served folders gives the same bytes as a missing
                // file.
                Assert.Equal(missing, Fetch(_snarl.AdminPort, "/imx/" + file).body);
                // Encoded "../" steps under /img give the missing icon too.
                Assert.Equal(missing, Fetch(_snarl.AdminPort, "/img/..%2F..%2F..%2F" + Path.GetFileName(file)).body);
                // Registering an app that names the file as its icon lets the site serve it.
                Assert.True(SnarlFixture.Do("register?app-sig=test/" + Guid.NewGuid().ToString("N") + "&title=Iconic&icon=" + file).Success);
                Assert.Contains("/imx/" + file, Page("/apps"));
                // The file's own bytes are served now.
                Assert.NotEqual(missing, Fetch(_snarl.AdminPort, "/imx/" + file).body);
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Each row: form page, query sent, settings path, value saved, text the form shows back.
        /// Checkbox pairs send "0" then "1", and "1" is what gets saved; an empty IdleMinutes
        /// leaves 30 shown; six title-font values describe one font, with size 11 shown and Italic
        /// saved.
        /// </summary>
        [Theory]
        [InlineData("presence", "p.IdleMinutes=&p.AwayMode=sticky", "Config.Presence.AwayMode", "sticky", "name='p.IdleMinutes' value='30'")]
        [InlineData("presence", "p.IdleMinutes=13&p.AwayMode=sticky", "Config.Presence.IdleMinutes", "13", "name='p.IdleMinutes' value='13'")]
        [InlineData("general", "AutoUpdate=0&AutoUpdate=1", "Config.General.AutoUpdate", "True", "name='AutoUpdate' value='1' checked")]
        [InlineData("display", "d.CustomSound=%2Ftmp%2Fa+b.wav", "Config.Display.CustomSound", "/tmp/a b.wav", "value='/tmp/a b.wav'")]
        [InlineData("network", "n.AllowServiceDiscovery=0&n.AllowServiceDiscovery=1", "Config.Network.AllowServiceDiscovery", "True", "value='1' checked")]
        [InlineData("security", "no_callback_urls=0&no_callback_urls=1", "Config.Security.NoCallbackUrls", "True", "name='no_callback_urls' value='1' checked")]
        [InlineData("admin", "UseFancyFont=0&UseFancyFont=1", "Config.Admin.UseFancyFont", "True", "name='UseFancyFont' value='1' checked")]
        [InlineData("osd", "notification_width=420&glass=small", "Osd.NotificationWidth", "420", "name='notification_width' value='420'")]
        [InlineData("osd", "title-font=dejavu+sans&title-font=11&title-font=0&title-font=0&title-font=1&title-font=0", "OsdContent.TitleFont.Italic", "True", "name='title-font' value='11'")]
        public void EachSettingsFormSavesAndIsReadBack(string page, string query, string setting, string saved, string shown)
        {
            // A copy of settings.json as it was, for the restore below.
            var before = JObject.Parse(File.ReadAllText(Path.Combine(_snarl.SettingsFolder, "settings.json")));
            try
            {
                // The update page points back to its settings page.
                Assert.Contains("settings/" + page, Page("/settings/update/" + page + "?" + query));
                Assert.Equal(saved, Setting(setting).ToString());
                Assert.Contains(shown, Page("/settings/" + page));
                // An update with no query still answers "Saving settings".
                Assert.Contains("Saving settings", Page("/settings/update/" + page));
            }
            finally
            {
                // Puts back the Config, Osd and OsdContent sections from the copy and writes the
                // file.
                SnarlGlobals.MasterSettings.Config = before["Config"].ToObject<SnarlShared.ConfigPack>();
                SnarlGlobals.MasterSettings.Osd = before["Osd"].ToObject<SnarlShared.OsdSettingsPack>();
                SnarlGlobals.MasterSettings.OsdContent = before["OsdContent"].ToObject<SnarlShared.OsdContentPack>();
                SnarlGlobals.WriteSettings();
            }
        }

        [Fact]
        public void AServerThatCouldNotStartStartsOnceItsPortIsFree()
        {
            // A port from the fixture for a server of the test's own.
            int port = SnarlFixture.FreePort();
            var prefixes = new System.Collections.Generic.List<string> { "http://localhost:" + port + "/" };
            var server = new AsyncWebServer();
            // Holding the port with a listener makes the server's start fail.
            var taken = new System.Net.Sockets.TcpListener(IPAddress.Loopback, port);
            taken.Start();
            Assert.False(server.Start(c => { }, prefixes));
            taken.Stop();
            try
            {
                // The same server object starts once the port is free.
                Assert.True(server.Start(c => { }, prefixes));
                // The empty handler leaves the response at its default 200.
                Assert.Equal(200, Fetch(port, "/").status);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void AdminPortChangeMovesTheServer()
        {
            int old = _snarl.AdminPort, port = SnarlFixture.FreePort();
            try
            {
                // the old server stops while it answers: the reply is lost, as the admin page warns
                try { Fetch(old, "/settings/update/admin?AdminServerPort=" + port); } catch (WebException) { }
                // The settings page is now served on the new port and shows it.
                Assert.Contains("value='" + port + "'", System.Text.Encoding.UTF8.GetString(Fetch(port, "/settings/admin").body));
                // Nothing answers on the old port, so the request throws rather than returning a
                // status.
                Assert.Throws<WebException>(() => Fetch(old, "/"));
                // Waits before reading settings.json for the new port to be saved.
                System.Threading.Thread.Sleep(500);
                Assert.Equal(port, (int)Setting("Config.Admin.MgmtServerPort"));
            }
            finally
            {
                // Moves the server back to the fixture's port even if the test fails.
                Assert.True(SnarlGlobals.ChangeAdminServerPort(old));
            }
            Assert.Contains("Welcome to Snarl!", Page("/"));
            // 70000 is above the largest TCP port, 65535, and is refused.
            Assert.Contains("The port number entered is invalid", Page("/settings/update/admin?AdminServerPort=70000"));
        }

        [Fact]
        public void AppEventAndNotificationActions()
        {
            // The program's own registration and its first event.
            var app = SnarlGlobals.SnarlApp;
            Event evt = app.Events[0];
            Assert.Contains(app.Title, Page("/app/" + app.guid + "/show"));
            // Any other registered app, for muting and enabling.
            var other = SnarlGlobals.AppRoster.AppsList.First(a => a.Signature != app.Signature);
            Assert.Contains("Muting", Page("/app/" + other.guid + "/unauthorise"));
            Assert.False(other.IsAuthorised);
            Assert.Contains("Enabling", Page("/app/" + other.guid + "/authorise"));
            Assert.True(other.IsAuthorised);
            // The program's own app has no configure page.
            Assert.Contains("NotImplemented", Page("/app/" + app.guid + "/configure"));

            Page("/event/" + app.guid + "/" + evt.Guid + "/block");
            Assert.False(evt.IsEnabled);
            Page("/event/" + app.guid + "/" + evt.Guid + "/enable");
            Assert.True(evt.IsEnabled);
            int count = SnarlGlobals.NotificationRoster.Notifications.Count;
            // Testing an event answers 204 No Content and adds a notification to the roster.
            Assert.Equal(204, Fetch(_snarl.AdminPort, "/event/" + app.guid + "/" + evt.Guid + "/test").status);
            Assert.True(SnarlGlobals.NotificationRoster.Notifications.Count > count);

            // The newest notification's token is used to replay it.
            int token = SnarlGlobals.NotificationRoster.Notifications.Last().Token;
            Assert.Equal(204, Fetch(_snarl.AdminPort, "/notification/" + token + "/replay").status);
        }

        [Fact]
        public void AppTextIsShownAsTextOnTheAppPages()
        {
            string sig = "test/" + Guid.NewGuid().ToString("N");
            // The title, hint and config URL carry HTML and an apostrophe to check that the pages
            // encode them.
            Assert.True(SnarlFixture.Do("register?app-sig=" + sig + "&title=<b>Bold</b>&hint=1 < 2&config-url=http://localhost/it's").Success);
            Assert.True(SnarlFixture.Do("addevent?app-sig=" + sig + "&id=ev&name=<i>Leaning</i>").Success);
            string apps = Page("/apps");
            Assert.Contains("&lt;b&gt;Bold&lt;/b&gt;", apps);
            Assert.Contains("1 &lt; 2", apps);
            string page = Page("/app/" + SnarlGlobals.AppRoster.AppsList.Find(r => r.Signature == sig).guid + "/show");
            Assert.Contains("<br>&lt;b&gt;Bold&lt;/b&gt;</h2>", page);
            Assert.Contains("&lt;i&gt;Leaning&lt;/i&gt;", page);
            // The apostrophe in the link is encoded as &#39;, so the quoted href stays whole.
            Assert.Contains("href='http://localhost/it&#39;s'", page);
            Assert.True(SnarlFixture.Do("notify?app-sig=" + sig + "&id=ev&title=Hi").Success);
            // The history page shows the event name encoded too.
            Assert.Contains("&nbsp;&lt;i&gt;Leaning&lt;/i&gt;</th>", Page("/history"));
        }

        [Fact]
        public void RulePagesRedirectPagesAndExtensionPagesOpen()
        {
            // Creating a rule answers with a redirect to its pick_event page, whose url= holds the
            // new rule's guid.
            string created = Page("/rule/create");
            string guid = Regex.Match(created, "url=/rule/([^/]+)/pick_event").Groups[1].Value;
            Assert.Contains("<h2>Choose Event</h2>", Page("/rule/" + guid + "/pick_event"));
            Assert.Contains("<h2>Edit Rule</h2>", Page("/rule/" + guid + "/edit"));
            // Deleting takes the rule off the rules page.
            Page("/rule/" + guid + "/delete");
            Assert.DoesNotContain(guid, Page("/rules"));

            // The first redirect plugin and the first extension each have a show page naming them.
            LoadedRedirect lr = SnarlGlobals.AddOnsRoster.Plugins.First();
            Assert.Contains(lr.Info.Name, Page("/redirect/" + lr.guid + "/show"));
            LoadedExtension le = SnarlGlobals.AddOnsRoster.Extensions.First();
            Assert.Contains(le.Info.Name, Page("/extension/" + le.Guid + "/show"));
        }

        [Fact]
        public void CreateRuleLinkMakesARuleForThatEventAndAsksForItsAction()
        {
            string sig = "test/" + Guid.NewGuid().ToString("N");
            Assert.True(SnarlFixture.Do("register?app-sig=" + sig + "&title=Tester").Success);
            Assert.True(SnarlFixture.Do("addevent?app-sig=" + sig + "&id=Location Changed&name=Location Changed").Success);
            string app = SnarlGlobals.AppRoster.AppsList.Find(r => r.Signature == sig).guid;

            // Finds the app page's preconfrule link for the Location event and opens it; the reply
            // redirects to the new rule's pick_action page, group 2 being the rule guid.
            Match next = Regex.Match(Page(Regex.Match(Page("/app/" + app + "/show"), "/add/preconfrule/[^']+Location[^']+").Value), "url=(/rule/([^/]+)/pick_action)");
            Rule rule;
            Assert.True(SnarlGlobals.RulesRoster.Find(next.Groups[2].Value, out rule));
            // The rule's source is the app's guid and the event id.
            Assert.Equal((app, "Location Changed"), (rule.Source.AppId, rule.Source.EventId));
            Assert.Contains("<h2>Choose Action</h2>", Page(next.Groups[1].Value));
            // The pick_event page links the event with its name URL-encoded.
            Assert.Contains("&event=Location+Changed'>Location Changed</a>", Page("/rule/" + rule.Guid + "/pick_event"));
            // The rule is deleted so it does not remain in the shared program.
            Page("/rule/" + rule.Guid + "/delete");
        }

        [Fact]
        public void TheSavedSoundStaysChosenOnTheNotificationsPage()
        {
            // The saved sound "Beep" is chosen on the form as the lower-case option "beep".
            Assert.Equal("Beep", SnarlGlobals.MasterSettings.Config.Display.Sound);
            Assert.Contains("<option value='beep' selected>", Page("/settings/display"));
        }

        [Theory]
        [InlineData("/app", "InvalidQuery")]
        [InlineData("/app/nope/show", "NotFound")]
        [InlineData("/event/a/b", "insufficient path")]
        [InlineData("/event/nope/nope/test", "Application not registered")]
        [InlineData("/notification/x/replay", "Invalid argument.")]
        [InlineData("/notification/999999/replay", "Not found.")]
        [InlineData("/rule/nope/edit", "Rule not found!")]
        [InlineData("/redirect/nope/show", "NotFound")]
        [InlineData("/extension/nope/show", "NotFound")]
        [InlineData("/test/redirect/nope/nope", "NotFound")]
        [InlineData("/test/redirect", "InvalidQuery")]
        [InlineData("/settings/update/bogus?x=1", "InvalidQuery")]
        [InlineData("/network/bogus", "NotFound")]
        public void BadRequestsGiveTheErrorPage(string path, string error)
        {
            // Errors still come back with status 200, on a page titled "Request failed".
            string page = Page(path);
            Assert.Contains("<h2>Request failed</h2>", page);
            Assert.Contains(error, page);
        }

        [Fact]
        public void SysadminFlagsHideAndRefuseWhatTheyName()
        {
            // The live sysadmin settings; they are replaced with defaults afterwards.
            var admin = SnarlGlobals.Env.Admin;
            try
            {
                // Hides the apps, rules, plugins, network and security pages and stops quitting.
                admin.HideAppsPage = admin.HideRulesPage = admin.HidePluginsPage = admin.HideNetworkPage = admin.HideSecurityPage = admin.InhibitQuit = true;
                string welcome = Page("/");
                Assert.DoesNotContain("href='/apps'", welcome);
                Assert.DoesNotContain("href='/network/listeners'", welcome);
                Assert.DoesNotContain("href='/quit'", welcome);
                Assert.DoesNotContain("href='/settings/security'", Page("/cfg"));
                // Every hidden page, and the security update and quit, answers NotAuthorised.
                foreach (string path in new[] { "/apps", "/rules", "/addons", "/redirects", "/extension/x/show", "/network", "/settings/security", "/settings/update/security?no_callback_urls=1", "/quit" })
                    Assert.Contains("NotAuthorised", Page(path));
                // The apps page is allowed again so only the no-delete flag can refuse the delete
                // below.
                admin.HideAppsPage = false;
                admin.InhibitDeletingRegistrations = true;
                Assert.Contains("NotAuthorised", Page("/app/" + SnarlGlobals.AppRoster.AppsList.Last().guid + "/delete"));
            }
            finally
            {
                // A new default settings pack clears every flag set above.
                SnarlGlobals.Env.Admin = new Snarl.CoreServices.SysAdminSettingsPack();
            }
        }
    }
}
