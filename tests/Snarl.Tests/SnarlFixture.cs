using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Snarl50;
using SnarlSupport;
using Xunit;

namespace Snarl.Tests
{
    // Starts the program once, as Program.Main does (BootStrap.Go, then the tray form's message loop),
    // with its settings in the XDG_CONFIG_HOME that test.sh points at a temporary folder, and its own
    // management port.  SnarlOSD is the native stand-in, which logs each verb to $SNARLOSD_LOG.
    public class SnarlFixture : IDisposable
    {
        public readonly int AdminPort = FreePort();
        public readonly int LookupsPort = FreePort();
        // a listener per network transport, on its own port (Network.Listeners in settings.json)
        public readonly Dictionary<string, int> Ports = new[] { "snp1", "snp2", "snp3", "snp31", "gntp", "snphttp" }.ToDictionary(p => p, p => FreePort());
        public readonly string SettingsFolder;
        public readonly string OsdLog = Environment.GetEnvironmentVariable("SNARLOSD_LOG");
        public readonly WebServices.Server Services;
        private readonly BootStrap _boot = new BootStrap();
        private readonly Thread _ui;

        public SnarlFixture()
        {
            // On Mono, ApplicationData follows XDG_CONFIG_HOME, so this folder lies inside the
            // temporary folder that test.sh sets up.
            SettingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "full pellario", "snarl 5.0", "etc");
            Directory.CreateDirectory(SettingsFolder);
            // Written before BootStrap.Go runs, so the program starts with this admin port and
            // these listeners. Each listener gets a new Guid and allows both forwards and
            // subscriptions, so a test that needs a refusal must switch that off itself.
            File.WriteAllText(Path.Combine(SettingsFolder, "settings.json"), "{\"Config\":{\"Admin\":{\"MgmtServerPort\":" + AdminPort + "}},\"Network\":{\"Listeners\":[" +
                string.Join(",", Ports.Select(l => "{\"Guid\":\"" + Guid.NewGuid() + "\",\"Protocol\":\"" + l.Key + "\",\"Port\":" + l.Value + ",\"Enabled\":true,\"AllowForwards\":true,\"AllowSubscriptions\":true}")) + "]}}");
            Services = WebServiceRedirectTests.PointRedirectsAt(SettingsFolder);
            // the extensions' web look-ups go to the local stand-in (stubs/WebLookups), never outside
            new WebLookups.Lookups(LookupsPort).Start();
            string lookups = "http://127.0.0.1:" + LookupsPort;
            File.WriteAllText(Path.Combine(SettingsFolder, "external_ip.rc"), "[service]\r\nurl=" + lookups + "/ip\r\n");
            File.WriteAllText(Path.Combine(SettingsFolder, "iss_tracker.rc"), "[general]\r\niss_host=" + lookups + "\r\ngeo_host=" + lookups +
                "\r\nicon_host=" + lookups + "\r\n[debug]\r\nshow_country_code=1\r\n");

            // Set only once the form is shown, so no test starts before the message loop is
            // running.
            var started = new ManualResetEvent(false);
            _ui = new Thread(() =>
            {
                _boot.Go();
                // Attached before Application.Run shows the form, so the first Shown is not
                // missed.
                SnarlGlobals.form.Shown += (s, e) => started.Set();  // Mono under Xvfb: show no other form before this one is up
                Application.Run(SnarlGlobals.form);
                _boot.Quit();
            });
            // WinForms needs an STA thread. As a background thread, a loop that never ends cannot
            // keep the test process alive.
            _ui.SetApartmentState(ApartmentState.STA);
            _ui.IsBackground = true;
            _ui.Start();
            Assert.True(started.WaitOne(60000), "BootStrap.Go did not finish");
        }

        public string Get(string path)
        {
            using (var web = new WebClient())
                return web.DownloadString("http://localhost:" + AdminPort + path);
        }

        public string ReadOsdLog()
        {
            return File.Exists(OsdLog) ? File.ReadAllText(OsdLog) : "";
        }

        public void Dispose()
        {
            // Application.Exit has to run on the form's thread, so it is posted there. If the loop
            // has not ended after 30 s, the background thread simply dies with the process.
            SnarlGlobals.form.BeginInvoke(new MethodInvoker(Application.Exit));
            _ui.Join(30000);
        }

        // a request to the engine, as a local Win32 app sends it
        public static SnarlResult Do(string raw, int api = 5)
        {
            return SnarlGlobals.DoRequest(new Request(raw, Process.GetCurrentProcess().Id, api));
        }

        public static LoadedExtension Ext(string name)
        {
            return SnarlGlobals.AddOnsRoster.Extensions.Find(e => e.Info.Name == name);
        }

        public static LoadedRedirect Redirect(string name)
        {
            return SnarlGlobals.AddOnsRoster.Plugins.Find(r => r.Info.Name == name);
        }

        private static readonly HashSet<int> _given = new HashSet<int>();

        // a free port, never one given before in this run (a port freed again may come back from the system)
        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. The listener is stopped at once so the
            // caller can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // Retries until it gets a port not handed out before. The lock is there because field
            // initializers and tests may call this from several threads.
            lock (_given)
                return _given.Add(port) ? port : FreePort();
        }
    }

    /// <summary>
    /// Every class in the "snarl" collection shares one SnarlFixture, so the program starts once
    /// per run. xUnit does not run the tests of one collection in parallel.
    /// </summary>
    [CollectionDefinition("snarl")]
    public class SnarlCollection : ICollectionFixture<SnarlFixture> { }
}
