/*
 * Keeps a list of scheduled notification tasks for a Snarl extension and shows a notification for
 * each task when it falls due. Open loads one task from each section of a settings file and
 * prepares a repeating ten-second timer, and ReadyToRun then registers every task as a Snarl event
 * and starts that timer. Web admin commands and console commands both work on the same task list
 * through findTask, addNew, deleteTask and Notify. One task guid serves as the key of the list
 * entry, the settings file section and the registered Snarl event. Open must run before ReadyToRun
 * or any command, because it creates the config, the list and the timer that they all use.
 */
using Melon;
using Newtonsoft.Json;
using Snarl50.Objects;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Timers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;
using System.Xml;

namespace Snarl50.Extensions
{
    /// <summary>
    /// Shared state lives in four fields: the settings file, the extension info, the task list and
    /// the timer, and every method below reads or changes them.
    /// </summary>
    public class ScheduledTasks : Extension
    {
        // extension state -----------------------------------------------------

        private IniFile             _config;
        /// <summary>
        /// Assigned in Initialise and used later by Notify to show notifications, by the console
        /// banner, and by the home page as the fallback icon.
        /// </summary>
        private ExtensionInfo       _info;
        /// <summary>
        /// The order of this list fixes the zero-based indexes used by '.n' references on the
        /// console; adding a task appends it, and deleting one moves every later task down one
        /// index.
        /// </summary>
        private List<ScheduledTask>  _tasks;
        /// <summary>
        /// A System.Timers.Timer whose Elapsed handler scans the task list for tasks that are due.
        /// </summary>
        private Timer               _timer;

        // Extension object methods --------------------------------------------

        public override void Initialise(Snarl50.ExtensionInfo extensionInfo)
        {
            // most of the values of ExtensionInfo automatically get updated by the Snarl infrastructure and the values 
            // for the extension registration you will have entered on the Snarl development website
            _info = extensionInfo;

            // now we can set our own values

            // required for full functionality
            _info.AppId = STGlobals.EXTENSION_SIGNATURE;

            // these appear in the auto-generated web page and on the 'About' page of the config UI
            _info.Author = "full pellario products";
            _info.Copyright = "Copyright © 2017 full pellario products";
            _info.Date = new DateTime(2017, 3, 3);
            _info.Description = "Scheduled tasks";

            // specify that our extension supports configuration, web admin and console output
            // for the web admin, the auto-generated pages for common stuff (registration etc) are all taken care of.
            // for the console extension, we will still need to provide console support however
            _info.Flags = ExtensionFlags.IsConfigurable | ExtensionFlags.SupportsWebAdmin | ExtensionFlags.SupportsConsole;

            // always good to see an icon (displayed in the 'Extensions' section of the Snarl config UI)
            // the base path is the '\ext' folder in Snarl's main program folder
            _info.IconPath = FilesAndFolders.GetCurrentDirectory() + @"ext\scheduled tasks.png";

            // a little extra that lets your user know who's done what to where
            _info.Name = "Scheduled Tasks";
            _info.SupportContact = "support@syvodex.net";
            _info.SupportURL = "www.syvodex.net";

            // Version info
            _info.VersionInfo = new System.Version(5, 0, 1);

            // The event list starts empty because each task is registered as its own Snarl event
            // later, in addSnarlEvent, rather than being declared here.
            _info.Events = new List<OxideEventContent>();
        }

        /// <summary>
        /// Dispatches on request.Command. Every command except "" and "add" needs a guid parameter:
        /// it returns RequiredArgumentMissing when the parameter is absent and NotFound when no
        /// task has that guid.
        /// </summary>
        public override HtmlContent HandleWebAdminRequest(WebAdminRequest request)
        {
            // An empty command is the extension's root URL, which shows the task table.
            switch( request.Command )
            {
                    // home page
                case ""     : return guiHomePage();

                    // add new scheduled task
                case "add"  :
                    // The new task starts with the current minute, hour and weekday, and the
                    // response points at the changetype page for the new guid so a recurrence type
                    // is picked straight away.
                    ScheduledTask st = addNew();
                    return new HtmlContent("<h2>Creating new task..</h2>", "~changetype?guid=" + st.guid, HtmlContent.HttpStatusCodes.Success);

                    // notify use of scheduled task (?guid=)
                case "test"     :
                    if( !request.Parameters.ContainsKey("guid") ) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
                    ScheduledTask task = findTask( request.Parameters["guid"] );
                    if( task == null ) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");
                    Notify( task );
                    // A 204 response carries no body, so the test notification fires without
                    // replacing the page the browser shows.
                    return new HtmlContent(204);    // <-- no content

                    // delete scheduled task (?guid=)
                case "delete"     :
                    if( !request.Parameters.ContainsKey("guid") ) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
                    ScheduledTask deletetask = findTask( request.Parameters["guid"] );
                    if( deletetask == null ) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");
                        // The task is deleted before the message is built, but deletetask still
                        // holds the object, so its guiName can still be read for the heading.
                        deleteTask( deletetask );
                        return new HtmlContent(string.Format("<h2>Deleting {0}...</h2>",HttpUtility.HtmlEncode(deletetask.guiName)), "~", HtmlContent.HttpStatusCodes.Success);

                    // edit page (?guid=) - note request could be POST
                case "edit"         :
                    if( !request.Parameters.ContainsKey("guid") ) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
                    ScheduledTask edittask = findTask( request.Parameters["guid"] );
                    if( edittask == null ) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");
                    return edittask.guiEditPage();

                    // switch types page (?guid=)
                case "changetype"   :
                    if( !request.Parameters.ContainsKey("guid") ) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
                    ScheduledTask typetask = findTask( request.Parameters["guid"] );
                    if( typetask == null ) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");
                    return typetask.guiEditTypePage();

                    // update page (?guid=)
                case "update"       :
                    if( !request.Parameters.ContainsKey("guid") ) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
                    ScheduledTask updatetask = findTask( request.Parameters["guid"] );
                    if( updatetask == null ) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");
                    // The task first applies the posted parameters; if that changed its icon, the
                    // Snarl event is registered again under the same guid so Snarl shows the new
                    // icon.
                    HtmlContent h = updatetask.guiUpdatePage(request.Parameters);
                    if( updatetask.IconChanged ) addSnarlEvent( updatetask );
                    return h;

                    // switch type change (?guid=)
                case "updatetype"       :
                    if( !request.Parameters.ContainsKey("guid") ) return ManagementServer.ErrorResponse(AdminServerErrors.RequiredArgumentMissing, "", "");
                    ScheduledTask typechtask = findTask( request.Parameters["guid"] );
                    if( typechtask == null ) return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, "", "");
                    return typechtask.guiUpdateTypePage(request.Parameters);

            }

            // Any command not matched above ends here, with the command text included in the
            // NotFound response.
            return ManagementServer.ErrorResponse(AdminServerErrors.NotFound, String.Format("Unknown command {0}", request.Command), "");
        }

        /// <summary>
        /// Creates the config, the list and the timer, then loads the tasks. The timer is only
        /// created here, and ReadyToRun starts it, so nothing fires before the tasks are registered
        /// with Snarl.
        /// </summary>
        public override bool Open()
        {
            // tasks persistent data file
            _config = new IniFile(SnarlGlobals.GetSettingsPath() + "scheduled_tasks.rc");

            // create our list of tasks
            _tasks = new List<ScheduledTask>();

            // create 10s timer
            _timer = new Timer(10000);
            // With AutoReset on, Elapsed is raised every 10 seconds until Close stops the timer.
            _timer.AutoReset = true;
            _timer.Elapsed += timer_Elapsed;

            // load tasks
            List<string> ss = _config.GetSections();
            // One task is built per section, in the order GetSections returns them, and that order
            // sets the initial console indexes.
            foreach( string s in ss )
            {
                _tasks.Add( new ScheduledTask( _config.Section(s) ) );
            }

            return true;
        }

        /// <summary>
        /// Only the timer is stopped; the task list and the config object stay as they are.
        /// </summary>
        public override void Close()
        {
            // sop the timer
            _timer.Stop();
        }

        /// <summary>
        /// Runs after Open. It registers each loaded task with Snarl and only then starts the
        /// timer, so no task fires before its event exists.
        /// </summary>
        public override void ReadyToRun()
        {
            // add things to Snarl
            foreach( ScheduledTask t in _tasks )
            {
                // Registration uses the task guid as the event id, so each task becomes a separate
                // Snarl event.
                addSnarlEvent( t );
            }

            // fire timer
            _timer.Start();
        }

        /// <summary>
        /// Registers, or registers again, a task as a Snarl event under the extension signature and
        /// password, using the task guid as the event id along with its name, action and icon. It
        /// is called again after a name or icon change so Snarl picks up the new values.
        /// </summary>
        private void addSnarlEvent( ScheduledTask t )
        {
            // Snarl v4x only knows about 16x16 and 32x32 semantics for icons.  If the file is not found, Snarl will
            // just show a blank filled rectangle.  
            SnarlGlobals.DoRequest(RequestBuilder.AddEvent( STGlobals.EXTENSION_SIGNATURE, 
                                                            t.guid, 
                                                            t.EventName,
                                                            t.EventAction,
                                                            true,
                                                            STGlobals.EXTENSION_PASSWORD,
                                                            "", 
                                                            "",
                                                            t.guiIcon ));

        }
        /// <summary>
        /// Runs every tick and checks each task with IsDueNow, so a task can only be noticed at
        /// 10-second granularity.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Iterating a ToArray snapshot means that a task added or deleted from the console or
            // web admin during the loop cannot invalidate the list enumerator.
            foreach( ScheduledTask t in _tasks.ToArray() )
            {
                if( t.IsDueNow() ) Notify( t );
            }

        }

        /// <summary>
        /// Shared by the timer, the web "test" command and the console "trigger" command. It passes
        /// the task guid as the notification's class together with the task's Safe title, text and
        /// icon.
        /// </summary>
        private void Notify( ScheduledTask t )
        {
            _info.ShowNotification( t.guid, 
                                    t.SafeTitle, 
                                    t.SafeText, 
					                t.SafeIcon );
        }

        // Console support -----------------------------------------------------

        public override void ArgsReceived(string[] argv, StdOut stdOut)
        {
            // anything passed on the command line?
            if( argv.Length == 0 )
            {
                stdOut.SetColours( Color.FromArgb(126,37,83), Color.FromArgb(0,228,54));
                stdOut.Cls();
                stdOut.Print(string.Format("\r\n{0} {1}",_info.Name,_info.VersionInfo.ToString()));
                stdOut.Print(string.Format("\r\n{0}\r\n{1}\r\n",_info.Copyright,_info.Author));

            } else {

                // Only the subcommand is lower-cased, so "LIST" works, while guids and text
                // arguments keep their case.
                switch( argv[0].ToLower() )
                {
                    // An empty subcommand prints nothing except the final prompt.
                    case ""     : break;
                    case "help"  :
                        stdOut.Print("\r\n\r\nHelp Page");
                        stdOut.Print("\r\n-------------------------------");
                        stdOut.Print("\r\nadd       - Add new entry");
                        stdOut.Print("\r\ndelete    - Delete entry");
                        stdOut.Print("\r\ninfo      - Show info about an entry");
                        stdOut.Print("\r\nlist      - List entries");
                        stdOut.Print("\r\nset-name  - Set entry name");
                        stdOut.Print("\r\nset-text  - Set entry text");
                        stdOut.Print("\r\nset-title - Set entry title");
                        stdOut.Print("\r\ntrigger   - Manually trigger a task");
                        stdOut.Print("\r\nupdate    - Modify entry recurrence");
                        stdOut.Print("\r\n\r\nMany commands allow you to specify either the entry guid or index.  When specifying an index, prefix the index with '.' (e.g. '.2') and remember that the index is zero bound.");
                        break;
                    case "list" :
                        stdOut.Print("\r\n\r\nEntries");
                        stdOut.Print("\r\n-----------");
                        int ix = 0;
                        foreach( ScheduledTask t in _tasks )
                        {
                            // One row per task: the two-digit index (task 3 prints "03"), the
                            // recurrence padded to 7 characters, the entry padded to 18, the next
                            // due time and the name. The printed index is the one that '.3'
                            // selects in findTask.
                            stdOut.Print(string.Format("\r\n{0} {1} {2} {3} {4}",ix.ToString("00"),t.Recurrence.ToString().PadRight(7),t.Entry.PadRight(18),t.NextDue.ToString(),t.Name));
                            ix++;
                        }
                        stdOut.Print("\r\n");
                        break;
                    case "update" :
                        // This needs exactly three arguments: the command, the task reference and
                        // one encoded pattern.
                        if( argv.Length == 3 )
                        {
                            // update schedule [3] (recurrence pattern encoded)
                            ScheduledTask t = findTask( argv[1] );
                            if( t != null )
                            {
                                // The pattern comes URL-decoded, so "30+9+*+*+1+*" becomes "30 9 *
                                // * 1 *". Splitting that on spaces gives six fields, so it is
                                // accepted. Only the field count is checked here; what each field
                                // means is left to the Entry setter.
                                string rp = HttpUtility.UrlDecode(argv[2]);
                                string[] ss = rp.Split(' ');
                                if( ss.Length == 6 )
                                {
                                    t.Entry = rp;
                                    stdOut.Print("\r\nRecurrence set to " + t.Description );
                                } else {
                                    _error( stdOut, "Invalid recurrence");
                                }
                            } else {
                                _error( stdOut, String.Format("Task {0} not found", argv[1]));
                            }
                        } else {
                            _error( stdOut, "Usage: update <guid|.index> <recurrence_pattern>");
                        }
                        stdOut.Print("\r\n");
                        break;
                    case "trigger"   :
                        if( argv.Length == 2 )
                        {
                            ScheduledTask t = findTask( argv[1] );
                            if( t != null )
                            {
                                // Shows the task's notification straight away, whether or not it
                                // is due.
                                Notify( t );
                                stdOut.Print("\r\nNotification triggered");
                            } else {
                                _error( stdOut, String.Format("Task {0} not found", argv[1]));
                            }
                        } else {
                            _error( stdOut, "Usage: trigger <guid|.index>");
                        }
                        stdOut.Print("\r\n");
                        break;
                    // Prints the task's Description for its current entry.
                    case "explain"  :
                        if( argv.Length == 2 )
                        {
                            ScheduledTask t = findTask( argv[1] );
                            if( t != null )
                            {
                                stdOut.Print("\r\n" + t.Description );
                            } else {
                                _error( stdOut, String.Format("Task {0} not found", argv[1]));
                            }
                        } else {
                            _error( stdOut, "Usage: explain <guid|.index>");
                        }
                        stdOut.Print("\r\n");
                        break;
                    case "info"  :
                        if( argv.Length == 2 )
                        {
                            ScheduledTask t = findTask( argv[1] );
                            if( t != null )
                            {
                                stdOut.Print("\r\nId:        " + t.guid );
                                // Lists every stored property of one task, including whether it is
                                // valid and when it is next due.
                                stdOut.Print("\r\nValid:     " + t.IsValid.ToString() );
                                stdOut.Print("\r\nName:      " + t.Name );
                                stdOut.Print("\r\nType:      " + t.Recurrence );
                                stdOut.Print("\r\nOccurence: " + t.Description );
                                stdOut.Print("\r\nNext due:  " + t.NextDue.ToString() );
                                stdOut.Print("\r\nTitle:     " + t.Title );
                                stdOut.Print("\r\nText:      " + t.Text );
                                stdOut.Print("\r\nIcon:      " + t.Icon );
                            } else {
                                _error( stdOut, String.Format("Task {0} not found", argv[1]));
                            }
                        } else {
                            _error( stdOut, "Usage: info <guid|.index>");
                        }
                        stdOut.Print("\r\n");
                        break;
                    case "set-text" :
                        if( argv.Length == 3 )
                        {
                            ScheduledTask t = findTask( argv[1] );
                            if( t != null )
                            {
                                // The decoded text is stored, but the confirmation echoes the raw
                                // encoded argument.
                                t.Text = HttpUtility.UrlDecode(argv[2]);
                                stdOut.Print("\r\nText set to " + Melon.Formatting.Quotify(argv[2]) );
                            } else {		
                                _error( stdOut, String.Format("Task {0} not found", argv[1]));
                            }
                        } else {
                            _error( stdOut, "Usage: set-text <guid|.index> <text>");
                        }
                        stdOut.Print("\r\n");
                        break;
                    case "set-title" :
                        if( argv.Length == 3 )
                        {
                            ScheduledTask t = findTask( argv[1] );
                            if( t != null )
                            {
                                t.Title = HttpUtility.UrlDecode(argv[2]);
                                stdOut.Print("\r\nTitle set to " + Melon.Formatting.Quotify(argv[2]) );
                            } else {		
                                _error( stdOut, String.Format("Task {0} not found", argv[1]));
                            }
                        } else {
                            _error( stdOut, "Usage: set-title <guid|.index> <title>");
                        }
                        stdOut.Print("\r\n");
                        break;
                    case "set-icon" :
                        if( argv.Length == 3 )
                        {
                            ScheduledTask t = findTask( argv[1] );
                            if( t != null )
                            {
                                t.Icon = HttpUtility.UrlDecode(argv[2]);
                                stdOut.Print("\r\nIcon set to " + Melon.Formatting.Quotify(argv[2]) );
                            } else {		
                                _error( stdOut, String.Format("Task {0} not found", argv[1]));
                            }
                        } else {
                            _error( stdOut, "Usage: set-icon <guid|.index> <text>");
                        }
                        stdOut.Print("\r\n");
                        break;
                    case "set-name" :
                        if( argv.Length == 3 )
                        {
                            ScheduledTask t = findTask( argv[1] );
                            if( t != null )
                            {
                                t.Name = HttpUtility.UrlDecode(argv[2]);
                                stdOut.Print("\r\nName set to " + Melon.Formatting.Quotify(argv[2]) );
                                // The Snarl event label comes from the task name, so the event is
                                // registered again to show the new name.
                                addSnarlEvent( t );     // update name   
                            } else {		
                                _error( stdOut, String.Format("Task {0} not found", argv[1]));
                            }
                        } else {
                            _error( stdOut, "Usage: set-name <guid|.index> <title>");
                        }
                        stdOut.Print("\r\n");
                        break;
                    case "delete" :
                        if( argv.Length == 2 )
                        {
                            ScheduledTask t = findTask( argv[1] );
                            if( t != null )
                            {
                                // deleteTask removes the task from the list, but t still refers to
                                // the object, so its guid can still be printed afterwards.
                                deleteTask( t );
                                stdOut.Print("\r\nDeleted task " + t.guid);
                            } else {
                                _error( stdOut, String.Format("Task {0} not found", argv[1]));
                            }
                        } else {
                            _error( stdOut, "Usage: delete <guid|.index>");
                        }
                        stdOut.Print("\r\n");
                        break;
                    case "add"  :
                        // add <minute> <hour> <day_of_month> <month_of_year> <day_of_week> <year>
                        if( argv.Length == 7 )
                        {
                            // The six fields are passed through unchanged; addNew joins them with
                            // spaces into the task's Entry string.
                            ScheduledTask t = addNew( argv[1], argv[2], argv[3], argv[4], argv[5], argv[6]);
                            if( t != null )
                            {
                                stdOut.Print("\r\nAdded new task " + t.guid);
                            } else {
                                _error( stdOut, "failed to add entry." );
                            }
                        } else {
                            _error( stdOut, "add <minute> <hour> <day_of_month> <month_of_year> <day_of_week> <year>\r\nUse '*' for individual entries to indicate that entry is not fixed.");
                        }
                        stdOut.Print("\r\n");
                        break;
                    default:
                        stdOut.Print("\r\nUnknown command: try 'help' for more information" );
                        break;
                }
            }
            // Every path, including errors and unknown commands, ends by printing the prompt.
            stdOut.Print("\r\n>> ");

        }

        /// <summary>
        /// Accepts either a '.'-prefixed zero-based index or an exact guid. For ".2", Substring(1)
        /// gives "2", so the third task is returned if the list has at least three tasks. Text that
        /// does not convert gets -1, and that or any out-of-range index returns null. The guid
        /// comparison uses ==, so it is exact and case-sensitive.
        /// </summary>
        private ScheduledTask findTask( string guidOrIndex )
        {
            ScheduledTask t = null;
            if( guidOrIndex.StartsWith(".") ) {
                int ix = Goodies.StringToNumber(guidOrIndex.Substring(1),-1);
                if( ix > -1 && ix < _tasks.Count ) t = _tasks[ix];
            } else {
                t = _tasks.Find( r=>{ return r.guid == guidOrIndex; } );
            }
            return t;
        }

        /// <summary>
        /// Removes the task in all three places it lives: its settings file section, the in-memory
        /// list (which shifts later indexes) and its Snarl event, all keyed by the task's guid.
        /// </summary>
        private void deleteTask( ScheduledTask t )
        {
            _config.DeleteSection( t.guid );
            _tasks.Remove(t);
            SnarlGlobals.DoRequest(RequestBuilder.DeleteEvent( STGlobals.EXTENSION_SIGNATURE, 
                                                               t.guid,
                                                               STGlobals.EXTENSION_PASSWORD ));
        }

        /// <summary>
        /// Prints the message on a new console line; it does not stop the command, so the caller
        /// still prints its trailing newline.
        /// </summary>
        private void _error( StdOut stdOut, string hint )
        {
            stdOut.Print("\r\n" + hint);
        }

        /// <summary>
        /// Defaults for a task created from the web page: the current minute, hour and weekday
        /// number (DayOfWeek counts Sunday as 0), with the other fields '*'. At 14:05 on a
        /// Wednesday the entry becomes "5 14 * * 3 *".
        /// </summary>
        private ScheduledTask addNew()
        {
            DateTime n = DateTime.Now;
            return addNew(n.Minute.ToString(), 
                          n.Hour.ToString(), 
                          "*", "*", 
                          ((int)n.DayOfWeek).ToString(), "*");
        }

        /// <summary>
        /// Creates a fresh guid and a config section named after it, appends the task, sets its
        /// six-field Entry and registers it with Snarl, so the new task exists in all three places
        /// its guid keys.
        /// </summary>
        private ScheduledTask addNew( string minute, 
                                      string hour, 
                                      string dayOfMonth, 
                                      string monthOfYear, 
                                      string dayOfWeek, 
                                      string year)
        {
            string guid = Guid.NewGuid().ToString();
            // The task is built on its new section first, and Entry is set only after it has been
            // added to the list.
            ScheduledTask t = new ScheduledTask( _config.Section( guid ) );
            _tasks.Add( t );
            t.Entry = string.Format("{0} {1} {2} {3} {4} {5}",minute,hour,dayOfMonth,monthOfYear,dayOfWeek,year);
            addSnarlEvent( t );
            return t;
        }

        // GUI functions -------------------------------------------------------

        private HtmlContent guiHomePage()
        {
            StringBuilder sb = new StringBuilder();
            // Builds the home page: a header, an "Add new task" link, and one table row per task
            // in list order.
            sb.Append("<h2><img src='/img:ext/scheduled tasks.png' align='left' width='96' height='96'>Scheduled Tasks</h2>");
            sb.Append("<p>This extension lets you create hourly, daily, weekly, monthly and annually repeating tasks.  Each task can have its own title, body text and icon.</p>");
            sb.Append("<p style='clear:both;'>&nbsp;</p>");
            sb.Append("<table width='90%'><tr><th>Task</th><th>Recurrence</th><th>Options</th></tr>");
            sb.Append("<tr><td colspan='3'><a href='~add'><img src='/img/add.png' width='32' height='32'><b>Add new task...</b></a></td><tr>");
            foreach( ScheduledTask t in _tasks )
            {
                sb.Append("<tr>");
                // If the task has no icon of its own, the extension's icon is shown instead. The
                // icon path and guid are attribute-encoded, and the name is HTML-encoded.
                sb.AppendFormat("<td nowrap><img src='/imx/{0}' width='32' height='32'> <a href='~edit?guid={1}'>{2}</a></td>",HttpUtility.HtmlAttributeEncode(t.guiIcon == "" ? _info.IconPath : t.guiIcon),HttpUtility.HtmlAttributeEncode(t.guid),HttpUtility.HtmlEncode(t.guiName));
                // The recurrence column shows the task's Description, passed through Capitalise.
                sb.AppendFormat("<td>{0}</td>",HttpUtility.HtmlEncode(Melon.Formatting.Capitalise(t.Description, false)));
                sb.Append("<td>");
                // The Test and Delete links lead to the "test" and "delete" commands with this
                // task's guid.
                sb.Append("[&nbsp;<a href='~test?guid=" + t.guid + "'>Test</a>&nbsp;] | ");
                sb.Append("[&nbsp;<a href='~delete?guid=" + t.guid + "'>Delete</a>&nbsp;]");
                sb.Append("</td>");
                sb.Append("</tr>");
            }
            sb.Append("</table>");

            // The page is returned with an empty second argument, unlike the "add" and "delete"
            // responses, which point at another page.
            return new HtmlContent( sb.ToString(),"",HtmlContent.HttpStatusCodes.Success);
        }
    }
}
