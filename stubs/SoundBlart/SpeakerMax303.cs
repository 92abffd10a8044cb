// Stand-in for SoundBlart.SpeakerMax303, the default Windows speaker (master volume and mute
// of the default audio endpoint).  Here it is a plain device whose volume and mute a caller
// sets; every change is reported through OnNotify(isMuted, volumePercent).

using System;

namespace SoundBlart
{
	public delegate void SpeakerNotifyDelegate(bool isMuted, float volumePercent);

	public class SpeakerMax303
	{
		private readonly object _lock = new object();
		private bool _muted = false;
		private float _volume = 100f;

		/// <summary>
		/// Raised when the mute state or the volume changes
		/// </summary>
		public event SpeakerNotifyDelegate OnNotify;

		public void GetMuteStatus(out bool isMuted)
		{
			lock (_lock)
				isMuted = _muted;
		}

		/// <summary>
		/// Volume in percent (0 to 100)
		/// </summary>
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

		/// <summary>
		/// Set the volume in percent (clamped to 0..100)
		/// </summary>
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

		/// <summary>
		/// Stop reporting changes
		/// </summary>
		public void Tidyup()
		{
			OnNotify = null;
		}

		private void notify()
		{
			bool muted;
			float volume;
			lock (_lock)
			{
				muted = _muted;
				volume = _volume;
			}
			SpeakerNotifyDelegate handler = OnNotify;
			if (handler != null)
				handler(muted, volume);
		}
	}
}
