/*
 * Runs a single countdown timer and shows a notification when it finishes. Initialise fills in the
 * extension's metadata, registers the one notification event, builds the quick-start menu and
 * wires a one-shot timer. A countdown can be started from a menu item (DoQuickCountdown) or from
 * the console's "|start" command, and both paths go through _start. _start records _startTime,
 * which the console status output and the Elapsed text both read. When the timer fires,
 * OnTimerElapsed raises the notification under the fixed uid "t-minus". Every new _start hides
 * that notification first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Timers;
using System.Windows.Forms;
using Snarl50.Properties;
using Snarl50.Objects;

using syvodex;

namespace Snarl50.Extensions
{
  public class TMinus : Extension
  {
    /// <summary>
    /// The same string registers the event in Initialise and is passed to ShowNotification, so the
    /// two must match.
    /// </summary>
    private const string COUNTDOWN_COMPLETED = "Countdown Completed";

    ExtensionInfo _info;
    /// <summary>
    /// One-shot timer shared by every start path; Enabled doubles as the "is a countdown running"
    /// flag for the console commands.
    /// </summary>
    System.Timers.Timer _timer;
    /// <summary>
    /// Set by _start just before the timer starts, so status can compute the due time and Elapsed
    /// can measure the run.
    /// </summary>
    DateTime _startTime;
    List<AddOnMenuItem> _menu;

    #region Subclassed members

    /// <summary>
    /// Must run before any other member, because it creates _timer and _menu, which Menu, Close and
    /// _start use without null checks.
    /// </summary>
    public override void Initialise( ExtensionInfo extensionInfo )
    {
      _info = extensionInfo;
      _info.AppId = "example.vendor.ext.t-minus";
      _info.Author = "Example Software";
      _info.Copyright = "©1985 Example Consumer Software";
      _info.Date = new DateTime( 2016, 8, 12 );
      _info.Description = "Notifies when a timer expires";
      _info.Flags = ExtensionFlags.HasExtensionMenu | ExtensionFlags.SupportsConsole;
      _info.IconPath = Melon.FilesAndFolders.GetCurrentDirectory() + "ext\\t-minus.png";
      _info.MenuIcon = Melon.Drawing.Images.SafeLoadImage( Melon.FilesAndFolders.GetCurrentDirectory() + "ext\\t-minus-small.png" );
      _info.Name = "T-Minus";
      _info.SupportContact = "me";
      _info.SupportURL = "www.vendor.example";
      _info.VersionInfo = new Version( 50, 0, 1 );

      _info.Events = new List<OxideEventContent>();
      _info.Events.Add( new OxideEventContent( COUNTDOWN_COMPLETED, "", "countdown completes" ) );

      _menu = new List<AddOnMenuItem>();
      // The last argument is the countdown length in seconds as text, e.g. "300" for the five
      // minute entry, which DoQuickCountdown parses back into an int.
      _menu.Add( new AddOnMenuItem( "30 second timer", Resources.TMinus_Clock.ToBitmap(), DoQuickCountdown, "30" ) );
      _menu.Add( new AddOnMenuItem( "1 minute timer", Resources.TMinus_Clock.ToBitmap(), DoQuickCountdown, "60" ) );
      _menu.Add( new AddOnMenuItem( "5 minute timer", Resources.TMinus_Clock.ToBitmap(), DoQuickCountdown, "300" ) );
      _menu.Add( new AddOnMenuItem( "30 minute timer", Resources.TMinus_Clock.ToBitmap(), DoQuickCountdown, "1800" ) );
      _menu.Add( new AddOnMenuItem( "1 hour timer", Resources.TMinus_Clock.ToBitmap(), DoQuickCountdown, "3600" ) );

      _timer = new System.Timers.Timer();
      // With AutoReset off, Elapsed fires once per Start and Enabled returns to false afterwards,
      // so "|status" reports "no" once a countdown has finished.
      _timer.AutoReset = false;
      _timer.Elapsed += OnTimerElapsed;
    }

    public override List<AddOnMenuItem> Menu 
    {
      get
      {
        return _menu;
      }
    }

    public override bool Open()
    {
      return true;
    }

    public override void Close()
    {
      // Stopping here prevents a pending countdown from raising a notification after the extension
      // has closed.
      _timer.Stop();
    }

    /// <summary>
    /// No arguments prints the banner; a first argument starting with "|" is a command, e.g. argv
    /// {"|start", "90"}; anything else is a syntax error.
    /// </summary>
    public override void ArgsReceived( string[] argv, StdOut stdOut )
    {
      if ( argv.Length == 0 )
      {
        stdOut.SetColours( Color.FromArgb( 0, 0, 128 ), Color.FromArgb( 255, 255, 0 ) );
        stdOut.Cls();
        stdOut.Print( "\r\n T-Minus 64K Microstopwatch   (v5)\r\n" );
        stdOut.Print( string.Format( "\r\n {0}", _info.Copyright ) );
        stdOut.Print( "\r\n          and Locomotive Shunters Ltd.\r\n\r\n SYSTEM 1.0\r\n" );
      }
      else if ( argv[0].StartsWith( "|" ) )
      {
        switch ( argv[0].Substring( 1 ) )
        {
          case "help":
            stdOut.Print( "\r\n|start, |status, |stop" );
            break;

          case "status":
            // Interval is in milliseconds, so a 90 second countdown shows 90000.
            stdOut.Print( "\r\nInterval: " + _timer.Interval.ToString() + "\r\nRunning: " + (_timer.Enabled ? "yes" : "no") );
            if ( _timer.Enabled )
            {
              stdOut.Print( "\r\nStart time: " + Melon.Formatting.DateTimeToUniversalTime( _startTime )
                          + "\r\nDue: " + Melon.Formatting.DateTimeToUniversalTime( _startTime.AddMilliseconds( _timer.Interval ) ) );
            }
            break;

          case "stop":
            // Stopping an idle timer is reported instead of being silently ignored.
            if ( _timer.Enabled )
            {
              _timer.Stop();
            }
            else
            {
              stdOut.Print( "\r\nTimer not running" );
            }
            break;

          case "start":
            if ( _timer.Enabled )
            {
              stdOut.Print( "\r\nTimer already running" );
            }
            else if ( argv.Length > 1 )
            {
              int seconds = 0;
              // Text that does not parse leaves seconds at 0, which the range check below rejects
              // as an improper argument.
              int.TryParse( argv[1], out seconds );
              // The upper bound keeps seconds * 1000 inside an int in _start: 2147483 seconds
              // gives 2147483000 ms, while 2147484 would overflow.
              if ( seconds > 0 && seconds <= int.MaxValue / 1000 )
              {
                _start( seconds );
              }
              else
              {
                stdOut.Print( "\r\nImproper argument" );
              }
            }
            else
            {
              stdOut.Print( "\r\nOperand missing" );
            }
            break;

          default:
            stdOut.Print( "\r\nUnknown command" );
            break;
        }
      }
      else
      {
        stdOut.Print( "\r\nSyntax error" );
      }
      // Printed after every branch, including errors and the banner, so the console always returns
      // to a ready state.
      stdOut.Print( "\r\nReady\r\n" );
    }

    #endregion

    /// <summary>
    /// System.Timers.Timer raises Elapsed on a thread-pool thread when no SynchronizingObject is
    /// set, so this runs off the UI thread.
    /// </summary>
    private void OnTimerElapsed( object sender, ElapsedEventArgs e )
    {
      _info.ShowNotification( COUNTDOWN_COMPLETED,
                              "Countdown finished",
                              "It's been " + Elapsed + "!",
                              "",
                              "t-minus" );
    }

    /// <summary>
    /// Chooses the largest unit with a non-zero component and rounds the total in that unit. For
    /// example, 90 seconds gives Minutes = 1, and Math.Round(1.5) passes 2 as the count to
    /// MakePlural.
    /// </summary>
    private string Elapsed
    {
      get
      {
        TimeSpan ts = DateTime.Now - _startTime;
        if ( ts.Hours > 0 )
        {
          return Melon.Formatting.MakePlural( " hour", (int)Math.Round( ts.TotalHours ) );
        }

        if ( ts.Minutes > 0 )
        {
          return Melon.Formatting.MakePlural( " minute", (int)Math.Round( ts.TotalMinutes ) );
        }

        return Melon.Formatting.MakePlural( " second", (int)Math.Round( ts.TotalSeconds ) );
      }
    }

    /// <summary>
    /// Relies on the sender being a MenuItem whose Tag holds the AddOnMenuItem; either cast throws
    /// if that is not the case.
    /// </summary>
    private void DoQuickCountdown( object sender, EventArgs e )
    {
      MenuItem mi = (MenuItem)sender;
      AddOnMenuItem item = (AddOnMenuItem)mi.Tag;

      _start( int.Parse( item.Name ) );
    }

    /// <summary>
    /// Restarting is allowed: the previous completion notification is hidden and any running
    /// countdown is replaced, with the interval and start time reset together.
    /// </summary>
    private void _start( int seconds )
    {
      _info.HideNotification( "t-minus" );
      _timer.Stop();
      _timer.Interval = seconds * 1000;
      _startTime = DateTime.Now;
      _timer.Start();
    }
  }
}
