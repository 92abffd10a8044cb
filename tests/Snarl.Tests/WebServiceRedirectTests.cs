/*
 * Checks each web-service redirect end to end. PointRedirectsAt runs a local Server and writes
 * each redirect's settings file so the base URL points at it. The tests add schemes through the
 * redirect admin pages, trigger sends through test links, rules or the console, and poll the
 * Server's Received list for the request they expect. Each test deletes the scheme it added, and
 * WithRule deletes its rule in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Snarl50;
using WebServices;
using Xunit;
using static Snarl.Tests.SnarlFixture;

namespace Snarl.Tests
{
    // The redirects to web services (Pushover, Prowl, Notify My Android, Boxcar, Pushbullet, Instapush),
    // configured through their admin pages and sending to the stand-in in stubs/WebServices.
    [Collection("snarl")]
    public class WebServiceRedirectTests
    {
        /// <summary>
        /// The Server is built with this key, and every valid scheme uses it as its credentials.
        /// Schemes that send "wrong" instead are expected to fail.
        /// </summary>
        private const string Key = "stand-in-key";
        private readonly SnarlFixture _snarl;

        public WebServiceRedirectTests(SnarlFixture snarl) { _snarl = snarl; }

        // Starts the stand-in and sets each redirect's base address to it, before the program starts
        internal static Server PointRedirectsAt(string settingsFolder)
        {
            // The Server listens on a free port, and its Url is written as base URL into the JSON
            // file and the four ini-style rc files.
            var services = new Server(SnarlFixture.FreePort(), Key);
            File.WriteAllText(Path.Combine(settingsFolder, "pushover.json"), "{\"BaseUrl\":\"" + services.Url + "\"}");
            foreach (string rc in new[] { "prowl.rc", "boxcar.rc", "pushbullet.rc", "instapush2.rc" })
                File.WriteAllText(Path.Combine(settingsFolder, rc), "[service]\nbase_url=" + services.Url + "\n");
            File.WriteAllText("etc/nma.conf", "[service]\nbase_url=" + services.Url + "\n");     // read from the current folder
            return services;
        }

        private string Configure(string name, string command)
        {
            // Builds the admin path /redirect/<guid>/configure/<command> for the named redirect.
            return _snarl.Get("/redirect/" + Redirect(name).guid + "/configure/" + command);
        }

        // adds a scheme through the redirect's page and saves the given fields into it
        private string AddScheme(string name, string fields)
        {
            // The add page links to "edit?scheme=<id>", and that id is captured. Fields must
            // already be URL-encoded, so "My+phone%2C+tablet" saves as "My phone, tablet".
            string scheme = Regex.Match(Configure(name, "add"), "edit\\?scheme=([0-9a-f-]+)").Groups[1].Value;
            Configure(name, "update?guid=" + scheme + "&" + fields);
            return scheme;
        }

        private Received WaitFor(string path, string field, string value)
        {
            // Checks up to 100 times with a 100 ms pause after each miss, about 10 seconds in all.
            // LastOrDefault takes the newest match when earlier tests sent the same values.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
            {
                Received r = _snarl.Services.Received.LastOrDefault(x => x.Path == path && x.Field(field) == value);
                if (r != null)
                    return r;
            }
            throw new Exception("the stand-in got no " + path + " with " + field + "=" + value);
        }

        [Theory]
        [InlineData("Pushover", "appToken=" + Key + "&userKey=" + Key, "/1/messages.json", "title", "message")]
        [InlineData("Prowl", "api_key=" + Key, "/publicapi/add", "event", "description")]
        [InlineData("Notify My Android", "api_key=" + Key, "/publicapi/notify", "event", "description")]
        [InlineData("Boxcar", "api_key=" + Key, "/api/notifications", "notification[title]", "notification[long_message]")]
        [InlineData("Pushbullet", "api_key=" + Key, "/v2/pushes", "title", "body")]
        public void TestRouteSendsToTheService(string name, string keys, string path, string titleField, string textField)
        {
            string scheme = AddScheme(name, "name=My+phone%2C+tablet&" + keys);
            Assert.Equal("My phone, tablet", Redirect(name).Schemes.Find(s => s.Id == scheme).Name);

            _snarl.Get("/test/redirect/" + Redirect(name).guid + "/" + scheme);
            // The test link sends "Test Message" as the title and "<redirect name>, <scheme name>"
            // as the text.
            Assert.Equal("Test Message", WaitFor(path, textField, name + ", My phone, tablet").Field(titleField));
            Configure(name, "delete?scheme=" + scheme);
        }

        [Theory]
        [InlineData("Pushover", "appToken=wrong&userKey=" + Key)]
        [InlineData("Prowl", "api_key=wrong")]
        [InlineData("Notify My Android", "api_key=wrong")]
        [InlineData("Pushbullet", "api_key=wrong")]
        public void WrongKeyFailsTheSchemeTest(string name, string keys)
        {
            string scheme = AddScheme(name, keys);
            // The configure test command reports a failed send with "RedirectFailure" in its page.
            Assert.Contains("RedirectFailure", Configure(name, "test?scheme=" + scheme));
            Configure(name, "delete?scheme=" + scheme);
        }

        [Fact]
        public void WrongKeyNotifiesTheBoxcarTestFailure()
        {
            string scheme = AddScheme("Boxcar", "api_key=wrong");
            Configure("Boxcar", "test?scheme=" + scheme);
            // For this redirect the failure is checked in the history page, which shows the 401
            // the Server returned.
            Assert.Contains("Test failed</b><br>The remote server returned an error: (401)", _snarl.Get("/history"));
            Configure("Boxcar", "delete?scheme=" + scheme);
        }

        // a rule sending Snarl's own general notifications to the scheme, while the action runs
        private void WithRule(string name, string scheme, System.Action action)
        {
            // The create page links to the new rule, and its id is taken from that link.
            string rule = Regex.Match(_snarl.Get("/rule/create"), "/rule/([0-9a-f-]+)/").Groups[1].Value;
            try
            {
                // The source is Snarl's own app and general class, which are the same values
                // Notify sends under.
                _snarl.Get("/rule/" + rule + "/update/source/app=" + SnarlGlobals.SnarlApp.guid + "&event=" + SNARL_MISC_BITS.SNARL_CLASS_GENERAL);
                _snarl.Get("/rule/" + rule + "/update/target/type=redirect&action=" + Redirect(name).guid + "&scheme=" + scheme);
                action();
            }
            finally
            {
                _snarl.Get("/rule/" + rule + "/delete");
            }
        }

        private static void Notify(string title, string callback, string source)
        {
            // Builds a notification with text "Only 2% left", a system icon and the given
            // callback. Priority 1 and an optional x-source are added for the redirects to pass
            // on.
            Request request = RequestBuilder.EZNotifyRequest(title, "Only 2% left", "!system-info", "", callback);
            request.Add("priority", "1");
            if (source != null)
                request.Add("x-source", source);
            SnarlGlobals.DoSnarlNotification(request, SNARL_MISC_BITS.SNARL_CLASS_GENERAL);
        }

        [Theory]
        [InlineData("Inline", "nas01:Only 2% left")]
        [InlineData("AfterMessage", "Only 2% left\n\nnas01")]
        [InlineData("Off", "Only 2% left")]
        public void RuleSendsToPushoverWithItsSourceFormat(string format, string message)
        {
            // Each source format shapes the message differently. Inline gives "nas01:Only 2%
            // left", AfterMessage puts the source after a blank line, and Off leaves the text
            // alone.
            string scheme = AddScheme("Pushover", "appToken=" + Key + "&userKey=" + Key + "&sourceFormat=" + format);
            WithRule("Pushover", scheme, () =>
            {
                Notify("Disk " + format, "http://example.com/disk", "nas01");
                Received r = WaitFor("/1/messages.json", "title", "Disk " + format);
                Assert.Equal(message, r.Field("message"));
                Assert.Equal("1", r.Field("priority"));
                // The notification's callback is sent to the service as its url field.
                Assert.Equal("http://example.com/disk", r.Field("url"));
            });
            Configure("Pushover", "delete?scheme=" + scheme);
        }

        [Fact]
        public void RuleSendsToProwlWithTheTemplateAsApplication()
        {
            // The template decodes to "{app} on {computer-lower}" and is expected to arrive as the
            // application "Snarl on <lowercase machine name>".
            string scheme = AddScheme("Prowl", "api_key=" + Key + "&template=%7Bapp%7D+on+%7Bcomputer-lower%7D");
            WithRule("Prowl", scheme, () =>
            {
                Notify("Prowl with callback", "http://example.com/disk", null);
                Received r = WaitFor("/publicapi/add", "event", "Prowl with callback");
                Assert.Equal("Snarl on " + Environment.MachineName.ToLower(), r.Field("application"));
                Assert.Equal("1", r.Field("priority"));
                Assert.Equal("http://example.com/disk", r.Field("url"));

                Notify("Prowl without callback", "", null);
                // An empty callback sends no url field at all, so Field returns null.
                Assert.Null(WaitFor("/publicapi/add", "event", "Prowl without callback").Field("url"));
            });
            Configure("Prowl", "delete?scheme=" + scheme);
        }

        [Fact]
        public void RuleSendsToBoxcarWithXSourceOverTheTemplate()
        {
            string scheme = AddScheme("Boxcar", "api_key=" + Key + "&template=%7Bapp%7D");
            WithRule("Boxcar", scheme, () =>
            {
                Notify("Boxcar with source", "", "nas01");
                Received r = WaitFor("/api/notifications", "notification[title]", "Boxcar with source");
                // An x-source value is used as the source name instead of the {app} template.
                // Without one, the template gives "Snarl".
                Assert.Equal("nas01", r.Field("notification[source_name]"));
                Assert.Null(r.Field("notification[open_url]"));

                Notify("Boxcar from template", "http://example.com/disk", null);
                r = WaitFor("/api/notifications", "notification[title]", "Boxcar from template");
                Assert.Equal("Snarl", r.Field("notification[source_name]"));
                Assert.Equal("http://example.com/disk", r.Field("notification[open_url]"));
            });
            Configure("Boxcar", "delete?scheme=" + scheme);
        }

        // what the console prints for one line typed to the redirect
        private static string Console(string name, params string[] argv)
        {
            // Output is captured by remembering the console TextBox's length before the call and
            // returning only the text added after it.
            TextBox output = SnarlGlobals.ConsoleWindow.Controls.OfType<TextBox>().First();
            int start = output.TextLength;
            // ArgsReceived writes to a window control, so it runs on the form's UI thread. Invoke
            // waits until it finishes, so the output is complete before Substring reads it.
            SnarlGlobals.form.Invoke(new MethodInvoker(() => Redirect(name).ArgsReceived(argv, new StdOut(SnarlGlobals.ConsoleWindow))));
            return output.Text.Substring(start);
        }

        [Fact]
        public void InstapushConsoleMakesAnAppAndItsSchemeSends()
        {
            string made = Console("Instapush", "create_app", Key, "Snarl tests");
            // The create_app output holds JSON, and the appID and appSecret values are taken from
            // it with regexes.
            string id = Regex.Match(made, "\"appID\":\"(\\w+)\"").Groups[1].Value;
            string secret = Regex.Match(made, "\"appSecret\":\"(\\w+)\"").Groups[1].Value;
            Assert.Contains("App Id: " + id, Console("Instapush", "list_apps", Key));
            Assert.Contains("Failed: {\"msg\":\"Invalid token\"", Console("Instapush", "list_apps", "wrong"));

            // A console send posts to /v1/post with the title and text under the trackers fields.
            Assert.Contains("Ok:", Console("Instapush", "send", id, secret, "alert", "Console title", "Console text"));
            Assert.Equal("Console text", WaitFor("/v1/post", "trackers.title", "Console title").Field("trackers.text"));

            string scheme = AddScheme("Instapush", "name=Ops&app_id=" + id + "&app_secret=" + secret + "&event=alert");
            _snarl.Get("/test/redirect/" + Redirect("Instapush").guid + "/" + scheme);
            // The scheme's test link sends "<redirect name>, <scheme name>" as the text and the
            // scheme's saved event "alert".
            Assert.Equal("alert", WaitFor("/v1/post", "trackers.text", "Instapush, Ops").Field("event"));
            Configure("Instapush", "delete?scheme=" + scheme);
        }
    }
}
