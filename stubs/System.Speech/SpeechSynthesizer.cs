// Stand-in for System.Speech.Synthesis from System.Speech.dll, which Mono doesn't have.
// SpeakAsync queues the text and speaks it with the espeak-ng program (Debian package
// espeak-ng), one prompt after another; SpeakCompleted is raised as each one ends, with
// Error set when espeak-ng could not be run or failed.  Where SPEECH_WAV_DIR names a folder,
// each prompt is written there as speech-<n>.wav instead of being played.

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace System.Speech.Synthesis
{
	public class Prompt
	{
		internal readonly string Text;

		public Prompt(string textToSpeak)
		{
			Text = textToSpeak;
		}
	}

	public class SpeakCompletedEventArgs : AsyncCompletedEventArgs
	{
		internal SpeakCompletedEventArgs(Prompt prompt, Exception error)
			: base(error, false, prompt)
		{
			Prompt = prompt;
		}

		public Prompt Prompt { get; private set; }
	}

	public class SpeechSynthesizer : IDisposable
	{
		private const string SPEAKER = "espeak-ng";

		private readonly Queue<Prompt> _queue = new Queue<Prompt>();
		private bool _speaking;
		private static int _spoken;

		public event EventHandler<SpeakCompletedEventArgs> SpeakCompleted;

		public Prompt SpeakAsync(string textToSpeak)
		{
			Prompt prompt = new Prompt(textToSpeak);
			lock (_queue)
			{
				_queue.Enqueue(prompt);
				if (!_speaking)
				{
					_speaking = true;
					Thread t = new Thread(speakQueue);
					t.IsBackground = true;
					t.Start();
				}
			}
			return prompt;
		}

		// drops the prompts not yet spoken; the one being spoken ends on its own
		public void Dispose()
		{
			lock (_queue)
				_queue.Clear();
		}

		private void speakQueue()
		{
			while (true)
			{
				Prompt prompt;
				lock (_queue)
				{
					if (_queue.Count == 0)
					{
						_speaking = false;
						return;
					}
					prompt = _queue.Dequeue();
				}

				Exception error = null;
				try
				{
					speak(prompt.Text);
				}
				catch (Exception ex)
				{
					error = ex;
				}

				EventHandler<SpeakCompletedEventArgs> handler = SpeakCompleted;
				if (handler != null)
					handler(this, new SpeakCompletedEventArgs(prompt, error));
			}
		}

		// runs espeak-ng with the text (UTF-8) on its standard input and waits for it
		private static void speak(string text)
		{
			string args = "-b 1 --stdin";
			string dir = Environment.GetEnvironmentVariable("SPEECH_WAV_DIR");
			if (!String.IsNullOrEmpty(dir))
				args += " -w \"" + IO.Path.Combine(dir, "speech-" + Interlocked.Increment(ref _spoken) + ".wav") + "\"";

			ProcessStartInfo psi = new ProcessStartInfo(SPEAKER, args);
			psi.UseShellExecute = false;
			psi.RedirectStandardInput = true;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;
			psi.CreateNoWindow = true;

			using (Process p = Process.Start(psi))
			{
				StringBuilder errors = new StringBuilder();
				p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
				p.OutputDataReceived += (s, e) => { };
				p.BeginErrorReadLine();
				p.BeginOutputReadLine();

				// A null text is spoken as empty here, where System.Speech's SpeakAsync throws
				// ArgumentNullException.
				byte[] bytes = new UTF8Encoding(false).GetBytes(text ?? "");
				p.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
				p.StandardInput.Close();
				p.WaitForExit();

				if (p.ExitCode != 0)
					throw new InvalidOperationException(String.Format("{0} exited with code {1}: {2}", SPEAKER, p.ExitCode, errors.ToString().Trim()));
			}
		}
	}
}
