/*
 * Models an incoming notification, starts and stops the whole server, and runs a raw TCP listener
 * that passes each connection's text to overridable hooks. Go brings subsystems up in a fixed
 * order through shared SnarlGlobals state, logging each step to a trace file, and Quit takes them
 * down again. StartManagementServer is called from Go and keeps the HTTP admin server in a static
 * field that Quit later stops. AsyncListener accepts sockets and wraps each in a
 * ConnectionInstance that buffers and decodes its bytes; it repeats receive callbacks until a
 * subclass says a message is complete, then sends the reply and either waits for more or closes.
 */
namespace Snarl50
{
    using syvodex.Snarl;
    using Microsoft.Win32;
    using Snarl.CoreLibrary;
    using Snarl.CoreServices;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Windows.Forms;

    /// <summary>
    /// Read-only snapshot of one notification, built either from loose legacy arguments or from a
    /// live Notification, then read through properties and used to expand tag templates.
    /// </summary>
    public class NotificationInfo
    {
        private string _appName = "";
        private string _callback = "";
        /// <summary>
        /// Holds request entries whose keys begin with "data-"; _xHeaders below holds those
        /// beginning with "x-".
        /// </summary>
        private Dictionary<string, string> _data = new Dictionary<string, string>();
        private string _eventName = "";
        /// <summary>
        /// Icon paths keyed by kind; a kind with no icon has no entry at all, which Icon turns into
        /// "".
        /// </summary>
        private Dictionary<IconTypes, string> _icons = new Dictionary<IconTypes, string>();
        private int _priority;
        private int _sensitivity;
        private string _source = "";
        private DateTime _timestamp;
        private string _text = "";
        private string _title = "";
        private int _token;
        private string _uid = "";
        private Dictionary<string, string> _xHeaders = new Dictionary<string, string>();

        /// <summary>
        /// In the legacy form Token and Uid keep their defaults (0 and ""), the data and x-header
        /// dictionaries stay empty, and the timestamp is the moment of construction.
        /// </summary>
        public NotificationInfo(string appName, string eventName, string source, string title, string text, string icon, int priority, string callback, int sensitivity)
        {
            this._appName = appName;
            this._eventName = eventName;
            this._source = source;
            this._title = title;
            this._text = text;
            // The single legacy icon string is turned into a kind-to-path map by
            // SnarlGlobals.DecodeLegacyIconType, replacing the empty map from the field
            // initialiser.
            this._icons = SnarlGlobals.DecodeLegacyIconType(icon);
            this._priority = priority;
            this._callback = callback;
            this._sensitivity = sensitivity;
            this._timestamp = DateTime.Now;
        }

        /// <summary>
        /// With a null notification every field keeps its initialiser value: strings "", numbers 0,
        /// the timestamp DateTime.MinValue and empty dictionaries. Sensitivity is never copied in
        /// this constructor and stays 0.
        /// </summary>
        public NotificationInfo(Notification notification)
        {
            if (notification != null)
            {
                this._token = notification.Token;
                this._title = notification.Title;
                this._text = notification.Text;
                this._priority = notification.Priority;
                this._uid = notification.Uid;
                // An empty Source falls back to the app's title, so a notification without its own
                // source reports the app name.
                this._source = (notification.Source == "") ? notification.App.Title : notification.Source;
                this._timestamp = notification.CreatedOn;
                this._callback = notification.CallbackPrivate;
                this._eventName = notification.Event.Name;
                this._appName = notification.App.Title;
                this._icons = new Dictionary<IconTypes, string>();
                OxideIconContent icons = notification.Icons;
                // Only icon kinds with a non-null value are stored, so Icon returns "" for the
                // rest.
                if (notification.Icons.File != null)
                {
                    this._icons[IconTypes.File] = notification.Icons.File;
                }
                if (notification.Icons.Stock != null)
                {
                    this._icons[IconTypes.Stock] = notification.Icons.Stock;
                }
                if (notification.Icons.Url != null)
                {
                    this._icons[IconTypes.Url] = notification.Icons.Url;
                }
                // Entries are sorted by key prefix: "data-" keys go to Data, "x-" keys go to
                // XHeaders, and all others are dropped. Dictionary.Add throws on a repeated key,
                // so two entries with the same key would abort construction.
                foreach (Entry entry in notification.Request.ContentUseWithCare)
                {
                    if (entry.Key.StartsWith("data-"))
                    {
                        this._data.Add(entry.Key, entry.Value);
                    }
                    else if (entry.Key.StartsWith("x-"))
                    {
                        this._xHeaders.Add(entry.Key, entry.Value);
                    }
                }
            }
        }

        public string AppName { get { return _appName; } }
        public string Callback { get { return _callback; } }
        public Dictionary<string, string> Data { get { return _data; } }
        public string EventName { get { return _eventName; } }

        /// <summary>
        /// Replaces each placeholder in turn with machine, user, notification or current-time
        /// values, and leaves unknown placeholders as they are. The replacements run one after
        /// another on the growing result, so a value inserted earlier is scanned by later ones: a
        /// title of "{text}" becomes the notification text once {title} and then {text} are
        /// replaced.
        /// </summary>
        public string DecodeTagTemplate(string template)
        {
            string str = template;
            str = str.Replace("{computer}", Environment.MachineName);
            str = str.Replace("{computer-lower}", Environment.MachineName.ToLower());
            str = str.Replace("{computer-upper}", Environment.MachineName.ToUpper());
            str = str.Replace("{user}", Environment.UserName);
            str = str.Replace("{user-lower}", Environment.UserName.ToLower());
            str = str.Replace("{user-upper}", Environment.UserName.ToUpper());
            str = str.Replace("{app}", this._appName);
            str = str.Replace("{source}", this._source);
            str = str.Replace("{event}", this._eventName);
            str = str.Replace("{title}", this._title);
            str = str.Replace("{text}", this._text);
            // {timestamp} formats the notification's own time and {now} the time of this call; the
            // -utc forms go through the RFC formatter instead.
            str = str.Replace("{timestamp}", Melon.Goodies.SafeDateTime(this._timestamp, ""));
            str = str.Replace("{timestamp-utc}", Melon.Goodies.SafeDateTimeToRFC(this._timestamp, ""));
            str = str.Replace("{now}", Melon.Goodies.SafeDateTime(DateTime.Now, ""));
            return str.Replace("{now-utc}", Melon.Goodies.SafeDateTimeToRFC(DateTime.Now, ""));
        }

        /// <summary>
        /// Returns "" instead of throwing when the notification has no icon of the requested kind.
        /// </summary>
        public string Icon(IconTypes icon)
        {
            if (!this._icons.ContainsKey(icon))
            {
                return "";
            }
            return this._icons[icon];
        }
        public string Text { get { return _text; } }
        public string Title { get { return _title; } }
        public int Token { get { return _token; } }
        public string Uid { get { return _uid; } }
        public int Sensitivity { get { return _sensitivity; } }
        public override string ToString()
        {
            throw new InvalidOperationException();
        }
        public Dictionary<string, string> XHeaders { get { return _xHeaders; } }
        public int Priority { get { return _priority; } }
        public string Source { get { return _source; } }
        public DateTime Timestamp { get { return _timestamp; } }
    }

    /// <summary>
    /// Owns start-up and shutdown of the server; Go must run before Quit, because Quit uses windows
    /// and rosters that only Go creates.
    /// </summary>
    public class BootStrap
    {
        /// <summary>
        /// Set only when StartManagementServer succeeds, so it stays null after a failed start, and
        /// Quit checks for that.
        /// </summary>
        public static AsyncWebServer ManagementServer = null;
        private TextWriterTraceListener _tracer;

        public BootStrap() { }

        /// <summary>
        /// The order of steps matters because later steps read SnarlGlobals state set by earlier
        /// ones: for example, BuildInfo is assigned before its number is logged, and Env is created
        /// before the service is started with it.
        /// </summary>
        public void Go()
        {
            try
            {
                // Each run starts a fresh log; a failed delete, such as when the file is missing
                // or locked, is ignored.
                File.Delete("snarl_5_debug.log");
            }
            catch { }

            this._tracer = new TextWriterTraceListener("snarl_5_debug.log");
            Trace.Listeners.Add(this._tracer);
            // AutoFlush writes every trace line straight to the file, so the log is complete up to
            // the last step even if start-up crashes.
            Trace.AutoFlush = true;
            Trace.WriteLine("-=-=- Snarl logging started -=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-");
            Trace.WriteLine("bootstrap: " + Melon.Formatting.DateTimeToUniversalTime(DateTime.Now));
            Trace.WriteLine("bootstrap: o/s info follows...");
            Trace.WriteLine(string.Format("  platform: {0}", Environment.OSVersion.Platform.ToString()));
            Trace.WriteLine(string.Format("  version: {0}", Environment.OSVersion.VersionString));
            Trace.WriteLine(string.Format("  service pack: {0}", Environment.OSVersion.ServicePack));
            SnarlGlobals.ConsoleWindow = new frmConsole();
            SnarlGlobals.SosWindow = new frmSOS();
            SnarlGlobals.SOS.Print("♥♥♥ Melonade ♥♥♥");
            SnarlGlobals.SOS.Print("♥♥♥ (C) 1993 Someone/ABC ♥♥♥");
            SnarlGlobals.SOS.Print("");
            SnarlGlobals.SOS.Print("68040 CPU DETECTED.");
            SnarlGlobals.SOS.Print("2MB CHIP RAM DETECTED.");
            SnarlGlobals.SOS.Print("");
            SnarlGlobals.SOS.Print("ExecBase=$00000004");
            SnarlGlobals.SOS.Print("");
            // The product version string is parsed with Version, which throws unless it is in
            // dotted numeric form.
            var v = new Version(Application.ProductVersion);
            SnarlGlobals.BuildInfo = new BuildInfo(v);
            Trace.WriteLine("bootstrap: server info follows...");
            Trace.WriteLine(string.Format("  release: {0}", SnarlGlobals.FullReleaseName));
            Trace.WriteLine(string.Format("  api:     {0}", SnarlGlobals.Version.SystemVersion.ToString()));
            Trace.WriteLine(string.Format("  sys:     {0}.{1}", SnarlGlobals.Version.SystemVersion, SnarlGlobals.Version.SystemRevision));
            Trace.WriteLine(string.Format("  build:   {0} (id={1})", SnarlGlobals.BuildInfo.Number, SnarlGlobals.BuildInfo.Identifier));

            Trace.WriteLine("bootstrap: getting sysadmin settings...");
            SnarlGlobals.Env = new EnvManager();
            Trace.WriteLine("bootstrap: initialising settings...");
            Utility.StartService(SnarlGlobals.Env);
            SystemSettings.Init();
            Trace.WriteLine("bootstrap: starting UI...");
            this.cacheUnknownAppIcon();
            SnarlGlobals.form = new Form1();
            // With read-only settings, no folders are created under %APPDATA%.
            if (!SnarlGlobals.InternalSettings.SettingsAreReadOnly)
            {
                Trace.WriteLine("bootstrap: checking user data folders...");
                // The sub-paths below are appended with no separator of their own, so they rely on
                // MakeSafePath returning a path that ends in one. CreateDirectory also creates
                // missing parents and does nothing for folders that already exist.
                string pathUserFiles = Melon.FilesAndFolders.MakeSafePath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                Trace.WriteLine("bootstrap: %APPDATA% is " + Melon.Formatting.Quotify(pathUserFiles));
                Directory.CreateDirectory(pathUserFiles + @"full pellario\snarl 5.0\etc");
                Directory.CreateDirectory(pathUserFiles + @"full pellario\snarl 5.0\etc\rules");
                Directory.CreateDirectory(pathUserFiles + @"full pellario\snarl 5.0\etc\services");
                Directory.CreateDirectory(pathUserFiles + @"full pellario\snarl 5.0\etc\apps");
            }
            else
            {
                Trace.WriteLine("bootstrap: not creating %appdata% layout");
            }
            Trace.WriteLine(string.Format("bootstrap: starting management server on '*:{0}'...", SnarlGlobals.MasterSettings.Config.Admin.MgmtServerPort.ToString()));
            // The result is ignored, so start-up carries on even when the management server could
            // bind neither address.
            StartManagementServer();

            // The helper process is launched from the program's own folder only when it is not
            // already running; a launch failure is only logged.
            if (!SnarlOSD.OSD.IsRunning)
            {
                Trace.WriteLine("bootstrap: starting SnarlOSD...");
                try
                {
                    Process.Start(Melon.FilesAndFolders.GetCurrentDirectory() + "snarlosd.exe");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("bootstrap: SnarlOSD failed to launch: " + ex.Message);
                }
            }
            else
            {
                Trace.WriteLine("bootstrap: SnarlOSD already running");
            }
         
            // Rosters start in this order, with the network roster held back until the server is
            // marked running and the welcome message is shown.
            Trace.WriteLine("bootstrap: starting notification roster...");
            SnarlGlobals.NotificationRoster.Start();
            Trace.WriteLine("bootstrap: starting application roster...");
            SnarlGlobals.AppRoster.Start();
            Trace.WriteLine("bootstrap: starting extension roster...");
            SnarlGlobals.AddOnsRoster.Start();
            Trace.WriteLine("bootstrap: starting rules roster...");
            SnarlGlobals.RulesRoster.Start();
            Trace.WriteLine("bootstrap: starting presence monitor...");
            SnarlGlobals.PresenceMonitor.Start();
            Trace.WriteLine("bootstrap: starting Win32 IPC transport...");
            SnarlGlobals.mainWindow = new MainWindow();
            SnarlGlobals.mainWindow.Go("w>snarl", "Snarl");
            Trace.WriteLine("bootstrap: enabling...");
            SnarlGlobals.SetIsRunning(true);
            if (SnarlGlobals.MasterSettings.Config.General.ShowWelcomeMessageOnStart)
            {
                Trace.WriteLine("bootstrap: displaying welcome message...");
                SnarlGlobals.DoHelloMessage(); // show 'ready' message
            }
            Trace.WriteLine("bootstrap: starting network roster...");
            SnarlGlobals.NetworkRoster.Start();
            Trace.WriteLine("bootstrap: main startup completed, other threads may still be initialising...");
        }

        /// <summary>
        /// Shuts down roughly in reverse: the running flag is cleared first, then the console,
        /// presence monitor, tray form, rosters, IPC window and helper process go down, and the
        /// management server is stopped last.
        /// </summary>
        public void Quit()
        {
            SnarlGlobals.SetIsRunning(false);
            SnarlGlobals.ConsoleWindow.Hide();
            SnarlGlobals.ConsoleWindow = null;
            Trace.WriteLine("Stopping presence monitor...");
            SnarlGlobals.PresenceMonitor.Stop();
            Trace.WriteLine("Removing tray icon...");
            SnarlGlobals.form.Close();
            Trace.WriteLine("Stopping network roster...");
            SnarlGlobals.NetworkRoster.Stop();
            Trace.WriteLine("Stopping extension roster...");
            SnarlGlobals.AddOnsRoster.Stop();
            Trace.WriteLine("Stopping application roster...");
            SnarlGlobals.AppRoster.Stop();
            Trace.WriteLine("Closing handling window...");
            SnarlGlobals.mainWindow.Dispose();
            Trace.WriteLine("Telling SnarlOSD to quit...");
            SnarlOSD.OSD.TellToQuit();
            Trace.WriteLine("Stopping management server...");
            if (ManagementServer != null)
            {
                ManagementServer.Stop();
            }
            Trace.WriteLine("===== END =====");
        }
        public static bool StartManagementServer()
        {
            AsyncWebServer server;
            // The scheme follows the SSL setting, and both attempts use the same port.
            string prefix = ((SnarlGlobals.MasterSettings.Config.Admin.UseSslForMgmtServer) ? "https" : "http");
            List<string> prefixes = new List<string>();
            prefixes.Add(string.Format("{0}://+:{1}/", prefix, SnarlGlobals.MasterSettings.Config.Admin.MgmtServerPort.ToString()));
            bool started = false;
            server = new AsyncWebServer();
            started = server.Start(new Action<HttpListenerContext>(AdminServerHandler.HandleRequest), prefixes);
            if (started)
            {
                Trace.WriteLine("bootstrap: management server started!");
                ManagementServer = server;
            }
            else
            {
                Trace.WriteLine("bootstrap: didn't start: falling back to localhost...");
                prefixes = new List<string>();
                prefixes.Add(string.Format("{0}://localhost:{1}/", prefix, SnarlGlobals.MasterSettings.Config.Admin.MgmtServerPort.ToString()));
                // A fresh AsyncWebServer is used for the retry instead of the one that failed.
                server = new AsyncWebServer();
                started = server.Start(new Action<HttpListenerContext>(AdminServerHandler.HandleRequest), prefixes);
                if (started)
                {
                    Trace.WriteLine("bootstrap: management server started!");
                    ManagementServer = server;
                }
                else
                {
                    Trace.WriteLine("bootstrap: FAILED: couldn't start management server!");
                }
            }
            return started;
        }

        /// <summary>
        /// Writes the two built-in app icons to PNG files in the temp folder and stores their paths
        /// in InternalSettings. Each name is a new GUID, so every start writes fresh files. The
        /// concatenation relies on the temp folder path ending in a separator.
        /// </summary>
        private void cacheUnknownAppIcon()
        {
            SnarlGlobals.InternalSettings.UnknownAppIconPath = Melon.FilesAndFolders.GetTempFolderPath() + Guid.NewGuid().ToString() + ".png";
            Properties.Resources.UnknownApp.Save(SnarlGlobals.InternalSettings.UnknownAppIconPath);
            SnarlGlobals.InternalSettings.AnonymousAppIconPath = Melon.FilesAndFolders.GetTempFolderPath() + Guid.NewGuid().ToString() + ".png";
            Properties.Resources.Anonymous.Save(SnarlGlobals.InternalSettings.AnonymousAppIconPath);
        }
    }

    /// <summary>
    /// State for one accepted client socket: a fixed receive buffer reused by every read, a
    /// StringBuilder that collects decoded text until a whole message has arrived, and a UTF-8
    /// decoder kept across reads.
    /// </summary>
    public class ConnectionInstance
    {
        /// <summary>
        /// Size of each receive; a longer message arrives over several reads and is joined in sb.
        /// </summary>
        public const int BufferSize = 1024;
        public byte[] buffer = new byte[BufferSize];
        private string _guid = "";
        private Socket _socket;
        private DateTime _created;
        private string _remoteIP = "";
        public StringBuilder sb = new StringBuilder();
        public Decoder decoder = Encoding.UTF8.GetDecoder();

        /// <summary>
        /// The remote address is taken from the socket once, and a background DNS lookup is started
        /// so that Hostname can later return a name.
        /// </summary>
        public ConnectionInstance(Socket socket)
        {
            _guid = Guid.NewGuid().ToString();
            _socket = socket;
            _created = DateTime.Now;

            IPEndPoint ep = (IPEndPoint)socket.RemoteEndPoint;
            _remoteIP = ep.Address.ToString();
            SnarlGlobals.NetworkRoster.AsyncDNSQuery(ep);
        }

        public string guid { get { return _guid; } }
        public Socket Socket { get { return _socket; } }
        public DateTime TimeConnected { get { return _created; } }

        /// <summary>
        /// Returns the name the network roster has for this IP, or the raw IP when it has none, for
        /// example while the lookup is still pending or found nothing.
        /// </summary>
        public string Hostname
        {
            get
            {
                string s = SnarlGlobals.NetworkRoster.LookupHostname(_remoteIP);
                if (s != "")
                {
                    return s;
                }
                return _remoteIP;
            }
        }

        /// <summary>
        /// Unlike the cached IP, Port and IPAddress read the socket on every call, so they depend
        /// on it still being open.
        /// </summary>
        public int Port { get { IPEndPoint ep = (IPEndPoint)_socket.RemoteEndPoint; return ep.Port; } }
        public string IPAddress { get { IPEndPoint ep = (IPEndPoint)_socket.RemoteEndPoint; return ep.Address.ToString(); } }
        /// <summary>
        /// Sends the packet, then disconnects without allowing the socket to be reused. An empty
        /// packet sends nothing, so Disconnect("") only drops the link; nothing happens if the
        /// socket is already disconnected.
        /// </summary>
        public void Disconnect(string packet)
        {
            if (_isValid)
            {
                Send(packet);
                _socket.Disconnect(false);
            }
        }

        private bool _isValid
        {
            get
            {
                return (_socket != null && _socket.Connected == true);
            }
        }

        /// <summary>
        /// Returns true only when the socket is connected and the packet is non-empty; the UTF-8
        /// bytes go out through a blocking Socket.Send.
        /// </summary>
        public bool Send(string packet)
        {
            bool status = false;
            if (_isValid)
            {
                if (packet != "")
                {
                    byte[] buffer = Encoding.UTF8.GetBytes(packet);
                    _socket.Send(buffer);
                    status = true;
                }
            }
            return status;
        }
    }

    /// <summary>
    /// TCP server base class listening on all IPv4 addresses at one port. Subclasses decide when a
    /// message is complete, what to reply and whether to hang up, by overriding the three virtual
    /// hooks. With the defaults, each message is complete at once, the reply is "" and the
    /// connection closes after the first read.
    /// </summary>
    public class AsyncListener
    {
        /// <summary>
        /// Changed from thread-pool callbacks as well as from callers, so additions and removals
        /// are made under a lock on the list itself.
        /// </summary>
        private List<ConnectionInstance> _connections = new List<ConnectionInstance>();
        private Socket _listener = null;
        private bool _isListening = false;
        private int _port = 0;

        public AsyncListener(int port)
        {
            _port = port;
        }

        /// <summary>
        /// Hangs up without a final packet and removes the connection from the list.
        /// </summary>
        public void Disconnect(ConnectionInstance connection)
        {
            connection.Disconnect("");
            lock (_connections)
            {
                _connections.Remove(connection);
            }
        }

        private void _disconnectAll()
        {
            if (_connections.Count == 0)
            {
                return;
            }
            lock (_connections)
            {
                foreach (ConnectionInstance ci in _connections)
                {
                    ci.Disconnect("");
                }
            }
        }

        /// <summary>
        /// Only a port above zero counts as valid; Start refuses to run otherwise.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return (_port > 0);
            }
        }

        public int Port
        {
            get
            {
                return _port;
            }
        }

        public List<ConnectionInstance> Connections
        {
            get
            {
                return _connections;
            }
        }

        public bool IsListening
        {
            get
            {
                return _isListening;
            }
        }

        /// <summary>
        /// Binds, listens with a backlog of 100 and posts the first accept. Returns false for an
        /// invalid port or when Bind or Listen throws, such as when the port is taken; in that case
        /// IsListening stays false.
        /// </summary>
        public bool Start()
        {
            IPEndPoint ipe;
            bool status;
            if (IsValid)
            {
                _listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                ipe = new IPEndPoint(IPAddress.Any, _port);
                try
                {
                    _listener.Bind(ipe);
                    _listener.Listen(100);
                    _isListening = true;
                    _listener.BeginAccept(new AsyncCallback(_acceptCallback), _listener);
                    status = true;
                }
                catch (Exception)
                {
                    status = false;
                }
            }
            else
            {
                return false;
            }
            return status;
        }

        /// <summary>
        /// Clears the listening flag, hangs up every client and closes the socket. Closing makes
        /// the pending accept end with an error, which stops the accept loop. Errors from Close,
        /// including when Start never created a socket, are swallowed.
        /// </summary>
        public void Stop()
        {
            _isListening = false;
            _disconnectAll();
            try
            {
                _listener.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Hook: return true when the accumulated text holds a whole message; false makes the
        /// listener read again and append.
        /// </summary>
        public virtual bool GotContentEnd(string content)
        {
            return true;
        }

        /// <summary>
        /// Hook: return true to close the connection after each reply instead of waiting for the
        /// next message.
        /// </summary>
        public virtual bool ShouldCloseConnection()
        {
            return false;
        }

        /// <summary>
        /// Hook: builds the reply to a complete message; returning "" sends nothing and closes the
        /// connection.
        /// </summary>
        public virtual string ProcessContent(string content)
        {
            return "";
        }

        /// <summary>
        /// Completes one accept and then posts the next, forming a loop that runs until EndAccept
        /// fails, which is what Stop's Close causes.
        /// </summary>
        private void _acceptCallback(IAsyncResult ar)
        {
            Socket handler;
            Socket listener;
            ConnectionInstance ci = null;
            try
            {
                listener = _listener;
                handler = listener.EndAccept(ar);
            }
            catch
            {
                // The loop ends here, since no new accept is posted.
                _isListening = false;
                return;
            }

            // a client that resets at once is dropped; the next accept is posted all the same
            try
            {
                ci = new ConnectionInstance(handler);
                lock (_connections)
                {
                    _connections.Add(ci);
                }
                handler.BeginReceive(ci.buffer, 0, ConnectionInstance.BufferSize, SocketFlags.None, new AsyncCallback(_readCallback), ci);
            }
            catch
            {
                lock (_connections)
                {
                    _connections.Remove(ci);
                }
                handler.Close();
            }
            _listener.BeginAccept(new AsyncCallback(_acceptCallback), _listener);
        }

        /// <summary>
        /// Handles one completed read. A read of zero bytes, or a failed EndReceive (which leaves
        /// bytesRead at 0), means the client is gone, so the socket is closed and the connection
        /// removed. Otherwise the decoded text is added to the builder, and all the buffered text
        /// is passed to GotContentEnd.
        /// </summary>
        private void _readCallback(IAsyncResult ar)
        {
            string content = string.Empty;
            ConnectionInstance ci = (ConnectionInstance)ar.AsyncState;
            string received = "";
            int bytesRead = 0;
            try
            {
                bytesRead = ci.Socket.EndReceive(ar);
            }
            catch { }
            if (bytesRead == 0)
            {
                try
                {
                    ci.Socket.Shutdown(SocketShutdown.Both);
                    ci.Socket.Close();
                }
                catch { }
                lock (_connections)
                {
                    _connections.Remove(ci);
                }
                return;
            }

            // as UTF-8, keeping a character split between reads until its last byte comes
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(bytesRead)];
            received = new string(chars, 0, ci.decoder.GetChars(ci.buffer, 0, bytesRead, chars, 0));
            ci.sb.Append(received);
            content = ci.sb.ToString();
            // Example: with a subclass that ends messages at a newline, reads of "abc" and "def\n"
            // first give "abc", which is incomplete, so another read is posted; the second read
            // gives "abcdef\n", which goes on to ProcessContent.
            if (GotContentEnd(content) == false)
            {
                try
                {
                    ci.Socket.BeginReceive(ci.buffer, 0, ci.buffer.Length, SocketFlags.None, new AsyncCallback(_readCallback), ci);
                    return;
                }
                catch
                {
                    lock (_connections)
                    {
                        _connections.Remove(ci);
                    }
                    return;
                }
            }

            string reply = ProcessContent(content);
            // A failed send is ignored, and the connection is still closed or kept by the rule
            // below.
            if (reply != "")
            {
                byte[] replyBytes = Encoding.UTF8.GetBytes(reply);

                try
                {
                    ci.Socket.Send(replyBytes, 0, replyBytes.Length, SocketFlags.None);
                }
                catch { }
            }
            // An empty reply closes the connection whatever ShouldCloseConnection returns.
            if (ShouldCloseConnection() == true || reply == "")
            {
                try
                {
                    ci.Socket.Shutdown(SocketShutdown.Both);
                    ci.Socket.Close();
                }
                catch { }
                lock (_connections)
                {
                    _connections.Remove(ci);
                }
                return;
            }
            // The builder is cleared only here, after a reply on a connection that stays open, so
            // the next message starts from empty text.
            ci.sb.Clear();
            try
            {
                ci.Socket.BeginReceive(ci.buffer, 0, ConnectionInstance.BufferSize, SocketFlags.None, new AsyncCallback(_readCallback), ci);
            }
            catch
            {
                lock (_connections)
                {
                    _connections.Remove(ci);
                }
            }
        }
    }
}
