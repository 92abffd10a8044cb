/*
 * Tracks the ISS for the host as an extension. It registers a generic location event, runs the
 * background worker, and sends notifications in two ways: on a fixed timer while the station is
 * over land, and on each place change for every watch entry whose text matches. Watch entries live
 * in an INI file, one section per entry named by its guid, and are edited through web admin pages
 * or console commands. The host calls Initialise, then Open to create the worker and config and
 * start the timer, then ReadyToRun to load the entries and start polling, and Close to stop both.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Timers;
using System.Web;
using Melon;
using Snarl50;
using Snarl50.Objects;
using SnarlSupport;

namespace Snarl50.Extensions
{
    public class ISSTracker : Extension
    {
        /// <summary>
        /// Id of the generic event used by the timer and the console test notification; it is also
        /// notify's default eventId.
        /// </summary>
        private const string LOCATION_CHANGED_EVENT = "Location Changed";

        private ExtensionInfo _info;
        private Random _random = new Random();
        /// <summary>
        /// Counts 'help' commands typed; the 16th one reveals the real help command.
        /// </summary>
        private int _plea;
        private IniFile _config;
        /// <summary>
        /// Fires checkLocation on an interval set in Open, separately from the worker's own
        /// 40-second polling.
        /// </summary>
        private Timer _currentLocationTimer = new Timer();
        private ISSBackgroundWorker _worker;

        private List<PlaceToWatch> _watchList = new List<PlaceToWatch>();
        private List<string> _cmdResponse = new List<string>();

        /// <summary>
        /// One watch rule: a place name plus a criterion ("is", "contains", "starts_with" or
        /// "ends_with") tested against the ISS place text. Each rule is registered as its own
        /// notification event.
        /// </summary>
        private class PlaceToWatch
        {
            public string Name { get; set; }
            public string MatchCriteria { get; set; }
            public string guid { get; set; }
            public PlaceToWatch(string guid, string name, string match)
            {
                // Underscores become spaces, so the single console argument "New_York" is stored
                // as "New York".
                Name = name.Replace('_', ' ');
                MatchCriteria = match;
                // An empty guid marks a new entry; entries loaded from config pass their section
                // name instead.
                this.guid = guid == "" ? System.Guid.NewGuid().ToString() : guid;

            }
            public string EventId
            {
                get
                {
                    // Both parts are lowercased, e.g. "contains" and "New York" give "contains_new
                    // york"; this id links the registered event to the notifications
                    // checkWatchList sends.
                    return MatchCriteria.ToLower() + "_" + Name.ToLower();
                }
            }
            public string EventAction
            {
                get
                {
                    return "the ISS is over " + Formatting.Quotify(Name);
                }
            }
            public string EventName
            {
                get
                {
                    return "Over " + Name;
                }
            }
            public override string ToString()
            {
                return guid + ": " + MatchCriteria + "('" + Name + "')";
            }
            public string Text
            {
                get
                {
                    // An entry just created by the web 'add' command has an empty name until it is
                    // edited.
                    if (Name == "") return @"(Not configured)";

                    StringBuilder sb = new StringBuilder();
                    // An unknown criterion adds no prefix, leaving just the quoted name.
                    switch (MatchCriteria)
                    {
                        case "is":
                            sb.Append("Is ");
                            break;
                        case "contains":
                            sb.Append("Contains ");
                            break;
                        case "starts_with":
                            sb.Append("Starts with ");
                            break;
                        case "ends_with":
                            sb.Append("Ends with ");
                            break;
                    }
                    sb.Append(Formatting.Quotify(Name));
                    return sb.ToString();
                }
            }
            /// <summary>
            /// Expects compareWith to be lowercased already, as checkWatchList passes it, while
            /// Name is lowercased here; e.g. starts_with "United" matches "united kingdom". An
            /// empty name or an unknown criterion always yields false.
            /// </summary>
            public bool Compare(string compareWith)
            {
                bool result = false;
                string name = Name.ToLower();
                if (name != "")
                    switch (MatchCriteria)
                    {
                        case "is":
                            result = compareWith == name;
                            break;
                        case "contains":
                            result = compareWith.Contains(name);
                            break;
                        case "starts_with":
                            result = compareWith.StartsWith(name);
                            break;
                        case "ends_with":
                            result = compareWith.EndsWith(name);
                            break;
                    }
                return result;
            }
        }

        public override void Initialise(ExtensionInfo extensionInfo)
        {
            // Sets the extension's identity, its capabilities and its one fixed event; watch-entry
            // events are added later through _addEvent.
            _info = extensionInfo;
            _info.AppId = "ext/iss_tracker";
            _info.Author = "Example Vendor";
            _info.Copyright = @"Copyright © 2016-2017";
            _info.Date = new DateTime(2017, 1, 14);
            _info.Description = "Tracks the location of the International Space Station";
            _info.Flags = (ExtensionFlags.SupportsWebAdmin | ExtensionFlags.SupportsConsole);
            _info.IconPath = FilesAndFolders.GetCurrentDirectory() + @"ext\iss.png";
            _info.Name = "ISS Tracker";
            _info.SupportContact = @"support@vendor.example";
            _info.SupportURL = @"www.vendor.example";
            _info.VersionInfo = new Version(5, 0, 44);

            _info.Events = new List<OxideEventContent>();
            _info.Events.Add(new OxideEventContent(LOCATION_CHANGED_EVENT, "", "the location of the ISS changes"));

            // Pool of replies picked at random by doResponse; "{0}" is filled with the typed
            // command.
            _cmdResponse.Add("There's an error in your syntactical expressionism.");
            _cmdResponse.Add("You might think that, I couldn't possibly comment.");
            _cmdResponse.Add("I'm sorry Pal, I'm afraid I can't do that.");
            _cmdResponse.Add("That's disgusting.");
            _cmdResponse.Add("I have no idea what you're talking about.");
            _cmdResponse.Add("I'm afraid I don't see a {0} here.");
            _cmdResponse.Add("You can't do that to the {0}.");
            _cmdResponse.Add("illogical_carbon_lifeform_error.");
            _cmdResponse.Add("Problem In Chair, Not In Computer detected.");
            _cmdResponse.Add("Sorry human, I'm not prepared to do that.");
        }
        public override bool Open()
        {
            // The worker is created here but started only in ReadyToRun, after the watch list is
            // loaded.
            _worker = new ISSBackgroundWorker();

            // our configuration file is stored in the global settings path
            _config = new IniFile(SnarlGlobals.GetSettingsPath() + "iss_tracker.rc");
            int interval = 0;
            // A missing or non-numeric value leaves interval at 0, which the clamp below raises to
            // 30.
            int.TryParse(_config.Read("update_interval", "general"), out interval);
            if (interval < 30) interval = 30;
            // The interval is in minutes; e.g. 45 gives 45 * 60 * 1000 = 2,700,000 ms, and
            // anything under 30 becomes 1,800,000 ms.
            _currentLocationTimer.Interval = interval * 60 * 1000;
            _currentLocationTimer.Elapsed += checkLocation;
            _currentLocationTimer.Start();

            // reverse-geocoding service (defaults to the public one)
            string geoHost = _config.Read("geo_host", "general");
            // Set on the Geo type itself, so the reverse lookups in ISSLocation use it too.
            if (geoHost != "") Melon.JSON.Geo.Host = geoHost;

            // ISS position service (defaults to the public one)
            string issHost = _config.Read("iss_host", "general");
            if (issHost != "") _worker.Host = issHost;
            // Subscribed before ReadyToRun starts the worker, so the first change is not missed.
            _worker.LocationChanged += checkWatchList;

            return true;
        }
        public override void ReadyToRun()
        {
            // Every INI section except "general" and "debug" is one watch entry, and its section
            // name is its guid.
            _watchList.Clear();
            List<string> sections = _config.GetSections();
            PlaceToWatch ps2w;
            foreach (string section in sections)
            {
                if (section != "general" && section != "debug")
                {
                        ps2w = new PlaceToWatch(section, _config.Read("name", section), _config.Read("matches", section));
                        _watchList.Add(ps2w);
                        // Registers the entry's event so that notifications sent under its EventId
                        // have a matching event.
                        _addEvent(ps2w);
                }
            }
            _worker.Start();
        }
        /// <summary>
        /// Routes web admin commands; each change is written to the config immediately, so the file
        /// and _watchList stay in step.
        /// </summary>
        public override HtmlContent HandleWebAdminRequest(WebAdminRequest request)
        {
            PlaceToWatch ps2w;
            switch (request.Command)
            {
                // homepage
                case "":
                    return _getHomePage();
                // add
                case "add":
                    // A blank "contains" entry gets a fresh guid and is saved at once; its event
                    // is registered only when the edit form is submitted to "update".
                    ps2w = new PlaceToWatch("", "", "contains");
                    _watchList.Add(ps2w);
                    _config.Write("name", ps2w.Name, ps2w.guid);
                    _config.Write("matches", ps2w.MatchCriteria, ps2w.guid);
                    // Redirects to the edit page for the new guid.
                    return new HtmlContent(@"<h2>Creating new entry...", @"~edit?entry=" + ps2w.guid, HtmlContent.HttpStatusCodes.Success);
                // edit
                case "edit":
                    if (!request.Parameters.ContainsKey("entry"))
                        return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing);
                    // Entries are looked up by guid; an unknown guid gives NotFound.
                    ps2w = _watchList.Find(r => r.guid == request.Parameters["entry"]);
                    if (ps2w != null)
                        return _getEditPage(ps2w);
                    return ManagementServer.ErrorResponse(AdminServerErrors.NotFound);
                // update
                case "update":
                    if (!request.Parameters.ContainsKey("guid") || !request.Parameters.ContainsKey("name") || !request.Parameters.ContainsKey("matches"))
                        return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing);
                    ps2w = _watchList.Find(r => r.guid == request.Parameters["guid"]);
                    if (ps2w != null)
                    {
                        // make sure to decode the name
                        ps2w.Name = System.Web.HttpUtility.UrlDecode(request.Parameters["name"]);
                        // Stored as sent; a value outside the four criteria makes Compare always
                        // return false.
                        ps2w.MatchCriteria = request.Parameters["matches"];
                        _config.Write("name", ps2w.Name, ps2w.guid);
                        _config.Write("matches", ps2w.MatchCriteria, ps2w.guid);
                        // Registers the event under the id built from the new name and criterion.
                        _addEvent(ps2w);
                        return new HtmlContent(@"<h2>Saving...</h2>", @"~", HtmlContent.HttpStatusCodes.Success);
                    }
                    return ManagementServer.ErrorResponse(AdminServerErrors.NotFound);
                // delete
                case "delete":
                    if (!request.Parameters.ContainsKey("entry"))
                        return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing);
                    ps2w = _watchList.Find(r => r.guid == request.Parameters["entry"]);
                    if (ps2w != null)
                    {
                        _watchList.Remove(ps2w);
                        // Removing the INI section keeps the entry from being loaded again by
                        // ReadyToRun.
                        _config.DeleteSection(ps2w.guid);
                        return new HtmlContent(@"<h2>Deleting entry...</h2>", @"~", HtmlContent.HttpStatusCodes.Success);
                    }
                    return ManagementServer.ErrorResponse(AdminServerErrors.NotFound);

            }
            // Any other command is echoed back as a heading, HTML-encoded.
            return new HtmlContent("<h2>" + System.Web.HttpUtility.HtmlEncode(request.Command) + "</h2>", @"", HtmlContent.HttpStatusCodes.Success);
        }
        /// <summary>
        /// Runs on the worker thread through LocationChanged. Iterating a copy means that list
        /// changes made from the console or web admin during the loop do not invalidate the
        /// enumeration. Each matching entry sends its own notification, so several can fire for one
        /// change.
        /// </summary>
        private void checkWatchList(ISSLocation location)
        {
            foreach (PlaceToWatch p2w in _watchList.ToArray())
            {
                // Lowercasing here pairs with Compare lowercasing Name; e.g. the place "New York"
                // matches an "is" entry named "new york".
                if (p2w.Compare(location.Text.ToLower()))
                    notify(location, p2w.EventName, p2w.EventId);
            }
        }
        public override void Close()
        {
            // Stop only sets the worker's flag; the thread ends after its current sleep.
            _worker.Stop();
            _currentLocationTimer.Stop();
            _currentLocationTimer.Elapsed -= checkLocation;
        }

        /// <summary>
        /// Console command handler: argv[0] selects the command, and every path ends by printing
        /// the "] " prompt.
        /// </summary>
        public override void ArgsReceived(string[] argv, StdOut stdOut)
        {
            // Cleared only for an empty command, which then skips the blank line before the
            // prompt.
            bool shouldAddHr = true;

            if (argv.Length == 0)
            {
                stdOut.SetColours(Color.FromArgb(95, 87, 79), Color.FromArgb(255, 241, 232));
                stdOut.Print(@"
Hello, human");
            }
            else
            {
                switch (argv[0])
                {
                    case "?":
                    case "help":
                        // Every 'help' or '?' adds one to the counter; only the 16th prints the
                        // hint, and the others get a random reply.
                        _plea++;
                        if (_plea == 16)
                        {
                            stdOut.Print(@"
Very well, try entering 'help_me_please' and I may be inclined to assist further.");
                            break;
                        }
                        doResponse(stdOut, argv[0]);
                        // Resets the counter before the next increment could overflow it.
                        if (_plea == Int32.MaxValue) _plea = 0;
                        break;

                    case "help_me_please":
                        stdOut.Print(@"
");
                        stdOut.Print(@"
add_watch <place name> <match criteria>");
                        stdOut.Print(@"
get_country_info <country name>");
                        stdOut.Print(@"
last_checked");
                        stdOut.Print(@"
last_location");
                        stdOut.Print(@"
last_response");
                        stdOut.Print(@"
notify");
                        stdOut.Print(@"
refresh_location");
                        stdOut.Print(@"
remove_watch <guid>");
                        stdOut.Print(@"
status");
                        stdOut.Print(@"
translate_coordinates <latitude> <longitude>");
                        stdOut.Print(@"
translate_coordinates_raw <latitude> <longitude>");
                        stdOut.Print(@"
watch_list");
                        stdOut.Print(@"
worker_info");
                        break;
                    case "last_checked":
                        stdOut.Print("\r\n" + _worker.LastChecked);
                        break;
                    case "last_location":
                        // Prints only the country of the last valid fix.
                        stdOut.Print("\r\n" + _worker.CurrentLocation.Country);
                        break;
                    case "last_response":
                        stdOut.Print("\r\n" + _worker.LastResponse);
                        break;
                    case "worker_info":
                        // Needs ReadyToRun to have started the worker; before that, Worker is
                        // null.
                        stdOut.Print(@"
" + _worker.Worker.ManagedThreadId + " " + Formatting.Quotify(_worker.Worker.Name) + " " + _worker.Worker.IsAlive + " " + _worker.Worker.ThreadState);
                        break;
                    case "add_watch":
                        // Needs exactly a name and a criterion; a name containing spaces has to
                        // use underscores, which PlaceToWatch turns into spaces.
                        if (argv.Length == 3)
                        {
                            switch (argv[2])
                            {
                                case "is":
                                case "starts_with":
                                case "ends_with":
                                case "contains":
                                    // The same steps as the web add-then-update flow: keep the
                                    // entry in memory, save both keys under its guid section, then
                                    // register its event.
                                    PlaceToWatch ps2w = new PlaceToWatch("", argv[1], argv[2]);
                                    _watchList.Add(ps2w);
                                    _config.Write("name", ps2w.Name, ps2w.guid);
                                    _config.Write("matches", ps2w.MatchCriteria, ps2w.guid);
                                    _addEvent(ps2w);
                                    stdOut.Print(@"
Place added.  Grudgingly.");
                                    break;
                                default:
                                    stdOut.Print(@"
<match criteria can be one of 'is', 'starts_with', 'ends_with' or 'contains' you reprehensible excuse for a human.");
                                    break;
                            }
                        }
                        else
                        {
                            stdOut.Print(@"
Your podgy fingers have caused you to mess up.  Try 'add_watch <place name> <match criteria>'...");
                        }
                        break;
                    case "remove_watch":
                        if (argv.Length == 2)
                        {
                            // Matches by guid, in the form watch_list shows it.
                            PlaceToWatch p2w = _watchList.Find(r => r.guid == argv[1]);
                            if (p2w != null)
                            {
                                _watchList.Remove(p2w);
                                _config.DeleteSection(p2w.guid);
                                stdOut.Print(@"
Ok, your loss.  Or '" + p2w.Name + @"' loss; one of the two anyway...");
                            }
                            else
                            {
                                stdOut.Print(@"
I'm not watching that place.  Try again, but get it right this time.");
                            }
                        }
                        else
                        {
                            stdOut.Print(@"
It's 'remove_watch <guid>' you oxygen thief.");
                        }
                        break;
                    case "watch_list":
                        if (_watchList.Count > 0)
                        {
                            foreach (PlaceToWatch ps2w in _watchList)
                            {
                                // Each line shows guid, criterion and name, as ToString builds
                                // them.
                                stdOut.Print("\r\n" + ps2w.ToString());
                            }
                        }
                        else
                        {
                            stdOut.Print(@"
Nothing to see here Carbon Butt.");
                        }
                        break;
                    case "notify":
                        // For a test notification, placeholder text replaces the current location
                        // when it is invalid or over water, so the message always names somewhere.
                        ISSLocation whereIAm = _worker.CurrentLocation;
                        if (whereIAm.IsValid == false)
                        {
                            // Built from a string only, so IsValid stays false and the coordinate
                            // and country fields come from a default place object.
                            whereIAm = new ISSLocation("my Secret Arctic Base, Queens, New York, NY");
                        }
                        else
                        {
                            if (whereIAm.Text == "")
                            {
                                whereIAm = new ISSLocation("somewhere in the South Pacific...");
                            }
                        }
                        stdOut.Print(@"
Sending...");
                        // Sent under the generic event, notify's default eventId.
                        SnarlStatusCodes result = notify(whereIAm, "This is a test...");
                        stdOut.Print(@"
Done: " + result.ToString());
                        break;
                    case "status":
                        ISSLocation lastResponse = _worker.CurrentLocation;

                        StringBuilder sb = new StringBuilder();
                        // The timer interval in milliseconds, e.g. 1800000 for the 30-minute
                        // minimum.
                        sb.Append(@"
G-Frequency:  " + _currentLocationTimer.Interval + @"ms");
                        sb.Append(@"
Last checked: " + Formatting.DateTimeToUniversalTime(_worker.LastChecked));
                        sb.Append(@"
Valid:        " + lastResponse.IsValid);
                        // A zero timestamp means no reply has been parsed yet, so "Not available"
                        // is shown.
                        sb.Append(@"
Timestamp:    " + ((lastResponse.UNIXTimestamp > 0) ? lastResponse.UNIXTimestamp + @" (" + Formatting.DateTimeToUniversalTime(lastResponse.Timestamp) + @")" : "Not available"));
                        sb.Append(@"
[Current location]");
                        getLocationInfo(ref sb, lastResponse);
                        sb.Append(@"
Changed:      " + lastResponse.HasChanged);
                        stdOut.Print(sb.ToString());
                        break;
                    case "refresh_location":
                        stdOut.Print(@"
Wait, checking my chicken bones...");
                        // A one-off query that prints the raw reply or the error, without parsing
                        // it or changing the worker's state.
                        Melon.Web.HttpResponse hr = _worker.ISSQueryLocation();
                        if (hr.Success == false)
                        {
                            stdOut.Print(@"
" + hr.Error);
                            stdOut.Print(@"
Well human, seems you've broken it.  I hope you're satisfied now.");
                        }
                        else
                        {
                            stdOut.Print(@"
" + hr.Content);
                        }
                        break;
                    case "translate_coordinates_raw":
                        _consoleTranslateCoords(argv, stdOut, true);
                        break;
                    case "translate_coordinates":
                        _consoleTranslateCoords(argv, stdOut, false);
                        break;
                    case "get_country_info":
                        // Needs exactly one name argument; otherwise only the blank line and the
                        // prompt are printed.
                        if (argv.Length != 2) break;
                        // Underscores stand in for spaces, so "New_Zealand" looks up "New
                        // Zealand".
                        Melon.JSON.Geo.Place place = Melon.JSON.Geo.PlaceFromName(argv[1].Replace('_', ' '));
                        stdOut.Print(string.Format(@"
{0} ({1})", place.Country, place.CountryCode));
                        break;
                    case "":
                        shouldAddHr = false;
                        break;
                    default:
                        // Unknown commands get a random reply, with the command filled into "{0}"
                        // where the reply has one.
                        doResponse(stdOut, argv[0]);
                        break;
                }

                if (shouldAddHr)
                    stdOut.Print(@"
");
            }
            stdOut.Print(@"
] ");

        }

        private void doResponse(StdOut stdOut, string arg0)
        {
            // string.Format ignores the argument for replies that have no "{0}".
            stdOut.Print(@"
" + string.Format(_cmdResponse[_random.Next(_cmdResponse.Count)], arg0));
        }
        /// <summary>
        /// Appends indented lines for the location's coordinates, place, country and code; a null
        /// location gives "Not available".
        /// </summary>
        private void getLocationInfo(ref StringBuilder sb, ISSLocation location)
        {
            if (sb != null && location != null)
            {
                sb.Append(@"
  Latitude:   " + location.Latitude + @" (" + location.FormattedLatitude + @")");
                sb.Append(@"
  Longitude:  " + location.Longitude + @" (" + location.FormattedLongitude + @")");
                sb.Append(@"
  Place:      " + location.Text);
                sb.Append(@"
  Country:    " + location.Country);
                sb.Append(@"
  Code:       " + location.CountryISOCode);
            }
            else
            {
                sb.Append(@"
  Not available");
            }
        }
        /// <summary>
        /// Shared by both translate commands: raw prints the string returned by the geocoding call,
        /// and the other form builds an ISSLocation and prints its place and country.
        /// </summary>
        private void _consoleTranslateCoords(string[] argv, StdOut stdOut, bool raw)
        {
            if (argv.Length == 3)
            {
                double latitude = 0;
                double longitude = 0;
                // Parsing uses the current culture, so the decimal separator follows the system
                // locale.
                if (!double.TryParse(argv[1], out latitude))
                {
                    stdOut.Print(@"
The first argument needs to be decimal value between -90.0 and +90.0.  Get it right next time.");
                    return;
                }

                if (!double.TryParse(argv[2], out longitude))
                {
                    stdOut.Print(@"
The second argument needs to be decimal value between -180.0 and +180.0.  Try harder.");
                    return;
                }

                // Rejects values that parse but lie out of range, such as latitude 95 or longitude
                // -200.
                if ((latitude < -90 || latitude > 90) || (longitude < -180 || longitude > 180))
                {
                    stdOut.Print(@"
Sigh... try again.  Or don't.  I don't care...");
                    return;
                }
                if (raw)
                {
                    string reply = Melon.JSON.Geo.PlaceFromCoordinates(latitude, longitude, true);
                    stdOut.Print(@"
" + reply);
                    return;
                }
                else
                {
                    ISSLocation iss = new ISSLocation(latitude, longitude);
                    // An empty Text means the lookup found no named place, such as open sea.
                    if (iss.Text != "")
                    {
                        stdOut.Print(@"
That appears to be " + Formatting.Quotify(iss.Text));
                        if (iss.Country != "")
                        {
                            stdOut.Print(string.Format(@" ({0},{1})", iss.Country, iss.CountryISOCode));
                        }
                        stdOut.Print(".");
                    }
                    else
                    {
                        stdOut.Print(@"
I can't seem to find that place.  It may be water, or my Secret Arctic Base.  That isn't in the Arctic.");
                    }
                }
            }
            else
            {
                stdOut.Print(@"
Your podgy fingers have caused you to mess up.  Try '<latitude> <longitude>'.");
            }

        }

        /// <summary>
        /// Timer handler, running on a timer thread; it notifies on each tick while over land,
        /// whether or not the place has changed since the previous tick.
        /// </summary>
        private void checkLocation(object sender, ElapsedEventArgs e)
        {
            // only notify if we're over land...
            if (_worker.CurrentLocation.IsOverLand == true)
                notify(_worker.CurrentLocation, "International Space Station update");
        }

        /// <summary>
        /// Builds the message, icon and data fields for one notification and sends it under
        /// eventId; watch entries pass their own id, and other callers use the generic one.
        /// </summary>
        private SnarlStatusCodes notify(ISSLocation location, string title, string eventId = LOCATION_CHANGED_EVENT)
        {
            // icon service (defaults to the public one)
            string iconHost = _config.Read("icon_host", "general");
            // "icon_host" is read on every call, so a change to it takes effect on the next
            // notification.
            if (iconHost == "") iconHost = "http://www.vendor.example";
            string iconPath = iconHost + "/callback/icons/sauce_station/iss.png";
            // A country code selects a per-country icon named by the lowercased code, e.g. "GB"
            // gives "country/gb.png"; otherwise the station icon is used.
            if (location.CountryISOCode != "")
            {
                iconPath = string.Format(iconHost + @"/callback/icons/country/{0}.png", location.CountryISOCode.ToLower());
            }



            StringBuilder sb = new StringBuilder();
            sb.Append(@"The ISS is now over " + location.Text);
            // Debug option: when "show_country_code" is "1", the code is appended in brackets,
            // e.g. "over London [GB]".
            if (_config.Read("show_country_code", "debug") == @"1")
                sb.AppendFormat(@" [{0}]", location.CountryISOCode);
            // Sent with the notification as named values; coordinates are formatted with the
            // current culture.
            Dictionary<string, string> data = new Dictionary<string,string>();
            data.Add("latitude", location.Latitude.ToString());
            data.Add("longitude", location.Longitude.ToString());
            data.Add("place", location.Text);
            data.Add("country", location.Country);
            data.Add("country-iso-3166", location.CountryISOCode);
            return _info.ShowNotification(eventId, title, sb.ToString(), iconPath, "", data);
        }
        private SnarlStatusCodes _addEvent(PlaceToWatch p2w)
        {
            // EventId has to match the id that checkWatchList passes to notify for the same entry.
            return _info.AddEvent(p2w.EventId, p2w.EventName, p2w.EventAction);
        }
        private HtmlContent _getHomePage()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(@"<h2><i>ISS Tracker Settings</i></h2>");

            sb.Append(@"<p>Welcome Human!  Using sophisticated technology hidden deep within my Secret Arctic Base - just outside of Queens - I am able to track the location of the International Space Station.  I'm prepared - for a fee - to allow you access to this highly sensitive information so you too can follow its location from the comfort of your own Man Cave, La-Z-Boy, or Lap Dancing club...</p>");

            sb.Append(@"<h3><i>Watch List</i></h3>");
            sb.Append(@"<p>The following locations are currently being tracked:</p>");

            sb.Append(@"<table width='50%'><tr><th>Location</th><th>Options</th></tr>");
            // Links are relative; "~add" and "~edit?entry=..." come back to HandleWebAdminRequest
            // as those commands.
            sb.Append(@"<tr><td colspan='2'><a href='~add'><b>Track new location...</b></a></td></tr>");
            foreach (PlaceToWatch ps2w in _watchList)
            {
                sb.Append(@"<tr>");
                // The entry's Text is HTML-encoded because names come from user input.
                sb.Append(@"<td nowrap><a href='~edit?entry=" + ps2w.guid + @"'>" + System.Web.HttpUtility.HtmlEncode(ps2w.Text) + @"</a></td>");
                sb.Append(@"<td nowrap>[ <a href='~delete?entry=" + ps2w.guid + @"'>Delete</a> ]");
                sb.Append(@"</tr>");
            }
            sb.Append(@"</table>");

            return new HtmlContent(sb.ToString(), "", HtmlContent.HttpStatusCodes.Success);
        }
        private HtmlContent _getEditPage(PlaceToWatch p2w)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(@"<h2>ISS Tracker: Edit Watch Entry</h2><form action='~update'>");

            sb.Append(@"<table width='60%'>");
            // The hidden guid tells "update" which entry to change.
            sb.Append(@"<input type='hidden' name='guid' value='" + p2w.guid + @"'>");
            // Attribute encoding keeps quotes in a name from ending the value attribute.
            sb.Append(@"<tr><td><b>Match text:</b></td><td><input type='text' size='60' name='name' value='" + System.Web.HttpUtility.HtmlAttributeEncode(p2w.Name) + @"'></td></tr>");
            // The option values match the four cases Compare handles, and the current criterion is
            // passed in as the selection.
            sb.Append(HtmlHelpers.DropdownListManual("matches", "Is=is|Contains=contains|Starts with=starts_with|Ends with=ends_with", "<b>Critera:</b>", p2w.MatchCriteria));
            sb.Append(@"<tr><td colspan='2'><input type='submit' value='Submit'></td></tr>");
            sb.Append(@"</table></form>");

            return new HtmlContent(sb.ToString(), "", HtmlContent.HttpStatusCodes.Success);
        }
    }
}
