/*
 * AudioBlart turns the speaker object's change callbacks into Snarl notifications, keeping the
 * last known mute state and volume so that only real changes are reported. Initialise fills in the
 * extension info and registers the two events. Open creates the speaker and subscribes to it, and
 * ReadyToRun then reads the device's current values, so Open must run before ReadyToRun.
 * ArgsReceived answers console commands and always ends by printing a prompt built from the cached
 * state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Snarl50.Objects;
using SoundBlart;

namespace Snarl50.Extensions
{
	/// <summary>
	/// An extension for Snarl 5.0 to handle default audio device mute and volume notifications
	/// </summary>
	public class AudioBlart : Extension
	{
		/// <summary>
		/// These IDs are registered in Initialise and passed to ShowNotification, so both places
		/// must use the same strings.
		/// </summary>
		private const string EVENT_MUTE_TOGGLED = "mute_toggled";
		private const string EVENT_VOL_CHANGED = "vol_changed";
		private SpeakerMax303 _speaker;
		private bool _currentMute;
		private float _currentVol;
		ExtensionInfo _info;

		public override void Initialise(ExtensionInfo extensionInfo)
		{
			_info = extensionInfo;
			_info.AppId = "net.syvodex.ext.audioblart";
			_info.Author = "Example Products";
			_info.Copyright = "Copyright © 2017 Example Products";
			_info.Date = new DateTime(2017, 5, 26);
			_info.Description = "Notifies when the master volume changes";
			_info.Flags = ExtensionFlags.SupportsConsole;
			_info.IconPath = Melon.FilesAndFolders.GetCurrentDirectory() + @"\ext\audioblart.png";
			_info.Name = "AudioBlart";
			_info.SupportContact = "info@vendor.example";
			_info.SupportURL = "http://vendor.example";
			_info.VersionInfo = new Version(5, 0, 0);

			//	Define our events
			_info.Events = new List<OxideEventContent>();
			_info.Events.Add(new OxideEventContent(EVENT_MUTE_TOGGLED, "Speaker is muted or unmuted", "the speaker is muted or unmuted"));
			_info.Events.Add(new OxideEventContent(EVENT_VOL_CHANGED, "Volume changed", "the volume changes"));
		}

		public override bool Open()
		{
			_speaker = new SpeakerMax303();
			_speaker.OnNotify += _speaker_OnNotify;
			return true;
		}

		/// <summary>
		/// A mute change returns early without storing the new volume. If one callback brings both
		/// a mute change and a volume change, only the mute is reported; a later callback with that
		/// same volume still differs from _currentVol and reports it then.
		/// </summary>
		void _speaker_OnNotify(bool isMuted, float volumePercent)
		{
			//	Check for mute change
			if (isMuted != _currentMute)
			{
				_currentMute = isMuted;
				notifyMuted();
				return;
			}

			//	Check for volume change - don't report volume change if muted
			if (volumePercent != _currentVol)
			{
				_currentVol = volumePercent;
				if (!_currentMute) notifyChanged();
			}
		}

		public override void ReadyToRun()
		{
			// Seeds the cache with the device's real state; otherwise the first callback is
			// compared against false and 0.
			_speaker.GetMuteStatus(out _currentMute);
			_speaker.GetMasterVolume(out _currentVol);
		}

		public override void Close()
		{
			// _speaker is null afterwards, so ReadyToRun would throw until Open runs again.
			_speaker.Tidyup();
			_speaker = null;
		}

		public override void ArgsReceived(string[] argv, Snarl50.StdOut stdOut)
		{
			if (argv.Length == 0)
			{
				stdOut.SetColours(Color.FromArgb(171, 82, 54), Color.FromArgb(0, 228, 54));
				stdOut.Cls();
				stdOut.Print(String.Format("\r\n♦♦{0} {1}♦♦", _info.Name, _info.VersionInfo.ToString()));
				stdOut.Print(String.Format("\r\n{0}\r\n", _info.Copyright));
			}
			else
			{
				switch (argv[0].ToLower())
				{
					// An empty command prints nothing except the prompt below.
					case "":
						break;
					case "help":
					case "?":
						stdOut.Print("\r\nversion - display version info");
						stdOut.Print("\r\nPrompt indicates current mute status and volume percent");
						stdOut.Print("\r\n");
						break;
					case "version":
						stdOut.Print(String.Format("\r\n{0} {1} ({2})", _info.Name, _info.VersionInfo.ToString(), _info.Date.ToShortDateString()));
						stdOut.Print("\r\n");
						break;
					default:
						stdOut.Print("\r\nUnknown command: try 'help' for more information");
						stdOut.Print("\r\n");
						break;
				}
			}
			// The prompt is X for muted or o otherwise, then the rounded volume; for example,
			// muted at 42.6 gives "X43> ".
			stdOut.Print(String.Format("\r\n{0}{1}> ", _currentMute ? "X" : "o", Math.Round(_currentVol).ToString()));
		}

		string currentVolAsIcon
		{
			get
			{
				// 0 maps to off, up to 33 to low, up to 66 to mid, and anything above to full; for
				// example, 50 gives "!audio-volume-mid".
				string icon = "full";
				if (_currentVol == 0) icon = "off"; else
					if (_currentVol <= 33) icon = "low"; else
						if (_currentVol <= 66) icon = "mid";
				return "!audio-volume-" + icon;
			}
		}

		/// <summary>
		/// Notify that our volume muted state changed
		/// </summary>
		void notifyMuted()
		{
			// When unmuting, the icon reflects the current volume level instead of the mute icon.
			_info.ShowNotification(
				EVENT_MUTE_TOGGLED,		//	Our event ID
				_currentMute ? "Volume muted" : "Volume unmuted",
				"",
				_currentMute ? "!audio-volume-mute" : currentVolAsIcon,
				"mute",
				"",
				0,
				0,
				"mute",
				null
				);
		}

		/// <summary>
		/// Notify that our volume changed (if we're not muted)
		/// </summary>
		void notifyChanged()
		{
			_info.ShowNotification(
				 EVENT_VOL_CHANGED,		//	Our event ID
				 Math.Round(_currentVol).ToString() + "%",
				 "",
				 currentVolAsIcon,
				 "vol"
				 );
		}
	}
}
