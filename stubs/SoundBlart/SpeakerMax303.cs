// Stand-in for SoundBlart.SpeakerMax303, the default Windows speaker (master volume and mute
// of the default audio endpoint).  Here it is a plain device, one for the whole process as the
// default speaker is one for the machine: any caller sets its volume and mute (as the volume
// keys would), and every change is reported to each instance through OnNotify(isMuted, volumePercent).

using System;
using System.Collections.Generic;

namespace SoundBlart
{
	public delegate void SpeakerNotifyDelegate(bool isMuted, float volumePercent);

	public class SpeakerMax303
	{
		private static readonly object _lock = new object();
		private static readonly List<SpeakerMax303> _instances = new List<SpeakerMax303>();
		private static bool _muted = false;
		private static float _volume = 100f;

		public event SpeakerNotifyDelegate OnNotify;

		public SpeakerMax303()
		{
			lock (_lock)
				_instances.Add(this);
		}

		public void GetMuteStatus(out bool isMuted)
		{
			lock (_lock)
				isMuted = _muted;
		}

		public void GetMasterVolume(out float volumePercent)
		{
			lock (_lock)
				volumePercent = _volume;
		}

		public void SetMute(bool isMuted)
		{
			lock (_lock)
			{
				if (_muted == isMuted)
					return;
				_muted = isMuted;
			}
			notify();
		}

		public void SetMasterVolume(float volumePercent)
		{
			volumePercent = Math.Max(0f, Math.Min(100f, volumePercent));
			lock (_lock)
			{
				if (_volume == volumePercent)
					return;
				_volume = volumePercent;
			}
			notify();
		}

		public void Tidyup()
		{
			lock (_lock)
				_instances.Remove(this);
			OnNotify = null;
		}

		private static void notify()
		{
			bool muted;
			float volume;
			SpeakerMax303[] instances;
			lock (_lock)
			{
				muted = _muted;
				volume = _volume;
				instances = _instances.ToArray();
			}
			foreach (SpeakerMax303 speaker in instances)
			{
				SpeakerNotifyDelegate handler = speaker.OnNotify;
				if (handler != null)
					handler(muted, volume);
			}
		}
	}
}
