using System;
using System.Collections.Generic;
using System.Speech.Synthesis;
using syvodex;

using SnarlSupport;

namespace Snarl50.Redirects
{
  /// <summary>
  /// Speaks title and text through the system synthesizer, one utterance at a time.
  /// </summary>
  public class SayRedirect : Redirect
  {
    private RedirectInfo _info;
    private SpeechSynthesizer _synth;
    /// <summary>
    /// Set by Send and cleared only by SpeakCompleted. While it is true, further notifications are
    /// rejected, not queued.
    /// </summary>
    private bool _busy;

    public override bool Open()
    {
      //  Once we get here you're expected to be good to go.  You are responsible
      //  for setting up your _info object so Snarl can see what's going on and
      //  you're 100% responsible for doing anything else you need to in here...
      _info = new RedirectInfo();
      _info.Name = "Say";
      _info.Summary = "Speaks the notification content";
      _info.IconPath = Melon.FilesAndFolders.GetCurrentDirectory() + "\\redirect\\say.png";
      _info.BuildDate = DateTime.Now;
      _info.Copyright = "Copyright (C) 2016 Example Software";
      _info.SupportEmail = "e";
      _info.SupportURL = "u";
      _info.Version = new Version( 5, 0, 1 );
      _info.Flags = RedirectFlags.None;

      _synth = new SpeechSynthesizer();
      // Without this handler _busy would never clear, and every Send after the first would be
      // refused. Close removes it again before disposing.
      _synth.SpeakCompleted += _synth_SpeakCompleted;

      return true;
    }

    void _synth_SpeakCompleted( object sender, SpeakCompletedEventArgs e )
    {
      _busy = false;
    }

    /// <summary>
    /// Perform cleanup
    /// </summary>
    public override void Close()
    {
      //  Clean up anything
      _synth.SpeakCompleted -= _synth_SpeakCompleted;
      _synth.Dispose();
      // A null _synth is how Send tells that the redirect is closed.
      _synth = null;
      base.Close();
    }

    /// <summary>
    /// Information about this redirect.
    /// </summary>
    public override RedirectInfo Info
    {
      get { return _info; }
    }

    /// <summary>
    /// The one way we speak: rules and tests pick it.
    /// </summary>
    public override List<Scheme> Schemes
    {
      // A new list on each read. Send never checks schemeId, so any id is spoken.
      get { return new List<Scheme> { new Scheme( "say", "Speak", "Speak the notification" ) }; }
    }

    /// <summary>
    /// Called when Snarl wants to send a notification to the redirect.
    /// </summary>
    /// <param name="notification">Details of the notification</param>
    /// <param name="schemeId">The scheme ID for which the notification is to be
    /// sent</param>
    public override SnarlStatusCodes Send( NotificationInfo notification, string schemeId )
    {
      //  First check to see if we're busy...
      if ( _synth == null )
      {
        return SnarlStatusCodes.NotInitialised;
      }

      if ( _busy )
      {
        // This notification is dropped while an utterance is still playing.
        return SnarlStatusCodes.AccessDenied;
      }

      _busy = true;

      //  Yay, speak universal!
      _synth.SpeakAsync( notification.Title + ". " + notification.Text );
      return SnarlStatusCodes.Success;
    }
  }
}
