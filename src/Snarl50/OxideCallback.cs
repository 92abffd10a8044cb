using System;
using SnarlSupport;
using Newtonsoft.Json;
using System.Xml.Serialization;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Net;
using System.Net.Security;
using Melon;

namespace Snarl50
{
	/// <summary>
	/// Payload for threadTcpSender: the reply message, already built, plus the address and port to
	/// send it to.
	/// </summary>
	internal class OxideTcpCallbackData
	{
		public int ReplyPort;
		public string Content = "";
		public string IPAddress = "";

		//	--

		public OxideTcpCallbackData(string content, string ipAddress, int port)
		{
			this.Content = content;
			this.IPAddress = ipAddress;
			this.ReplyPort = port;
		}
	}

	/// <summary>
	/// Payload for threadHttpSender; Method carries the callback Type, get or post, and selects the
	/// kind of request.
	/// </summary>
	internal class OxideHttpCallbackData
	{
		public Notification Notification;
		public string Method = "";
		public string Url = "";

		//	--

		public OxideHttpCallbackData(string method, string url, Notification notification)
		{
			this.Method = method;
			this.Url = url;
			this.Notification = notification;
		}
	}

	/// <summary>
	/// A single callback action. Type stays empty until Rebuild classifies Data, and Invoke treats
	/// an empty or unknown Type as failure.
	/// </summary>
	public class OxideCallback
	{
		//	The type of callback
		public string Type;
		//	The data required by the callback (meaning varies depending on type)
		public string Data;
		//	Custom arguments that can be passed to certain callback types
		public string Args;

		//	--

		public OxideCallback()
		{
		}

		/// <summary>
		/// Takes the raw string form and classifies it at once, so Type and Data are ready for
		/// Invoke.
		/// </summary>
		public OxideCallback(string legacyCallback, string args)
		{
			this.Data = legacyCallback;
			this.Args = args;
			this.Rebuild();
		}

		/// <summary>
		/// Picks a default button caption from Type; an empty or unrecognised Type gives an empty
		/// label.
		/// </summary>
		public string AutoLabel()
		{
			string label = "";
			switch (this.Type) {
				case "dynamic":
				case "sys":
				case "uid":
					label = "Ok";
					break;
				case "file":
					label = "Open";
					break;
				case "get":
				case "post":
				case "url":
					label = "Go";
					break;
			}
			return label;
		}

		/// <summary>
		/// Classifies Data and strips any recognised prefix. Once Type is set this does nothing, so
		/// calling it again on an already built callback is harmless. Data must be non-null while
		/// Type is unset.
		/// </summary>
		public void Rebuild()
		{
			if (String.IsNullOrEmpty(this.Type) == false) {
				return;
			}

			// "@abc" becomes Type dynamic with Data "abc". A lone "@" is kept as is, so Data stays
			// non-empty and Invoke still reaches the dynamic case.
			if (this.Data.StartsWith("@")) {
				this.Type = "dynamic";
				if (this.Data.Length > 1) {
					this.Data = this.Data.Substring(1);
				}
				return;
			}

			// Prefix match, e.g. "file:C:\a.txt" gives Type file and Data "C:\a.txt"; only the
			// first matching prefix is used.
			string[] types = { "dynamic", "file", "get", "post", "sys", "uid", "url" };

			bool found = false;
			foreach (string t in types) {
				if (this.Data.StartsWith(t + ":")) {
					try {
						this.Data = this.Data.Substring(t.Length + 1);
						this.Type = t;
						found = true;
					}
					catch (Exception) {
					}
					break;
				}
			}

			//	If we didn't find a match, assume its a URL or file
			if (found == false) {
				// Unprefixed data is guessed: first as a URL, then as a path that exists on disk
				// right now. Anything else leaves Type empty, and Invoke then returns false.
				if (Melon.Web.IsUrl(this.Data)) {
					this.Type = "url";
				}
				else if (System.IO.File.Exists(this.Data)) {
					this.Type = "file";
				}
			}
		}

		/// <summary>
		/// Runs the action for the given status code. True means the action was started, not that
		/// it finished: dynamic, get and post report true as soon as their thread starts.
		/// </summary>
		public bool Invoke(Notification notification, SnarlStatusCodes callbackCode)
		{
			if (string.IsNullOrEmpty(this.Data)) {
				return false;
			}

			System.Threading.Thread thread = null;

			bool success = false;

			switch (this.Type) {
				case "dynamic":
					// Dynamic replies go back over TCP to the sender's ReplyPort, so nothing is
					// sent for port 0 or for the win32 transport.
					if ((notification.Transport.Name == "win32") || (notification.ReplyPort == 0)) {
						//	Win32 transport does not support this type
						break;
					}

					//	Send the clients response - build as though the caller sent a NOTIFY2 hence the API V2 track

					string response = notification.Transport.CreateMessage2(notification.ApiVersion, MessageTypes.Callback, new MessageContent2(callbackCode, "", notification.Info));

					//	create a thread to send the callback...

					if (String.IsNullOrEmpty(response) == false) {
						// A background thread keeps Invoke from blocking on the network and does
						// not keep the process alive on exit.
						thread = new System.Threading.Thread(threadTcpSender);
						thread.IsBackground = true;
						thread.Start(new OxideTcpCallbackData(response, notification.SenderAddress, notification.ReplyPort));
						success = true;
					}
					break;
				case "file":
					// Args come from the request's "-args" entry and are passed to the launched
					// file.
					success = Melon.FilesAndFolders.SafeLaunchFile(this.Data, this.Args);
					break;
				case "get":
				case "post":
					// The whole notification travels with the request, so the sender thread can
					// attach its Data.
					thread = new System.Threading.Thread(threadHttpSender);
					thread.IsBackground = true;
					thread.Start(new OxideHttpCallbackData(this.Type, this.Data, notification));
					success = true;
					break;
				case "sys":
					success = SnarlGlobals.HandleFormattedSystemCallback(this.Data);
					break;
				case "url":
					// Type may have been set without going through Rebuild's URL test, so Data is
					// checked again here.
					if (Melon.Web.IsUrl(this.Data) == false) {
						break;
					}
					success = Melon.FilesAndFolders.SafeLaunchFile(this.Data, "");
					break;
				case "null":
				case "":
				default:
					success = false;
					break;
			}

			return success;
		}

		//	Sends TCP data back to the same destination
		private void threadTcpSender(object obj)
		{
			OxideTcpCallbackData data = obj as OxideTcpCallbackData;
			Melon.Network.SendData(data.IPAddress, data.ReplyPort, data.Content);
		}

		private void threadHttpSender(Object obj)
		{
			OxideHttpCallbackData data = obj as OxideHttpCallbackData;
			// get hands the notification's Data to the GET helper; post sends Data.ToString() as
			// an application/json body.
			switch (data.Method) {
				case "get":
					Melon.Web.SynchronousGETRequest(data.Url, "", data.Notification.Data, null);
					break;
				case "post":
					Melon.Web.SynchronousPOSTRequest(data.Url, 
						"application/json", 
						null, 
						null, 
						data.Notification.Data.ToString());

					break;
			}
		}
	}

	/// <summary>
	/// Groups the four per-event callbacks; any of them may be null, which means no action for that
	/// event.
	/// </summary>
	public class OxideCallbacks
	{
		public OxideCallback WhenInvoked;
		public OxideCallback WhenDismissed;
		public OxideCallback WhenExpires;
		public OxideCallback WhenSnoozed;

		//	--

		public OxideCallbacks()
		{
		}

		public OxideCallbacks(Snarl50.Request request)
		{
			// Every entry is scanned, and a repeated key overwrites the earlier callback.
			// Arguments come from the key plus "-args", e.g. "callback-invoked-args", and default
			// to empty.
			foreach (Entry e in request.ContentUseWithCare) {
				switch (e.Key) {
					case "callback-invoked":
						this.WhenInvoked = new OxideCallback(e.Value, request.SafeGetValue(e.Key + "-args", ""));
						break;
					case "callback-dismissed":
						this.WhenDismissed = new OxideCallback(e.Value, request.SafeGetValue(e.Key + "-args", ""));
						break;
					case "callback-expired":
						this.WhenExpires = new OxideCallback(e.Value, request.SafeGetValue(e.Key + "-args", ""));
						break;
					case "callback-snoozed":
						this.WhenSnoozed = new OxideCallback(e.Value, request.SafeGetValue(e.Key + "-args", ""));
						break;
				}
			}
		}

		/// <summary>
		/// Single-string form: only WhenInvoked is replaced, and a null or empty string changes
		/// nothing.
		/// </summary>
		public void UpdateFrom(string callback)
		{
			if (String.IsNullOrEmpty(callback)) {
				return;
			}
			this.WhenInvoked = new OxideCallback(callback, "");
		}

		/// <summary>
		/// Copies the non-null callbacks by reference, so both objects then share the same
		/// OxideCallback instances; a null in the source keeps the current value here.
		/// </summary>
		public void UpdateFrom(OxideCallbacks callbacks)
		{
			if (callbacks == null) {
				return;
			}

			if (callbacks.WhenInvoked != null) {
				this.WhenInvoked = callbacks.WhenInvoked;
				this.WhenInvoked.Rebuild();
			}

			if (callbacks.WhenDismissed != null) {
				this.WhenDismissed = callbacks.WhenDismissed;
				this.WhenDismissed.Rebuild();
			}

			if (callbacks.WhenExpires != null) {
				this.WhenExpires = callbacks.WhenExpires;
				this.WhenExpires.Rebuild();
			}

			if (callbacks.WhenSnoozed != null) {
				this.WhenSnoozed = callbacks.WhenSnoozed;
				this.WhenSnoozed.Rebuild();
			}
		}

		/// <summary>
		/// Same key mapping as the Request constructor, but callbacks whose keys are absent keep
		/// their current value instead of staying null.
		/// </summary>
		public void UpdateFrom(Request request)
		{
			foreach (Entry e in request.ContentUseWithCare) {
				switch (e.Key) {
					case "callback-invoked":
						this.WhenInvoked = new OxideCallback(e.Value, request.SafeGetValue(e.Key + "-args", ""));
						break;
					case "callback-dismissed":
						this.WhenDismissed = new OxideCallback(e.Value, request.SafeGetValue(e.Key + "-args", ""));
						break;
					case "callback-expired":
						this.WhenExpires = new OxideCallback(e.Value, request.SafeGetValue(e.Key + "-args", ""));
						break;
					case "callback-snoozed":
						this.WhenSnoozed = new OxideCallback(e.Value, request.SafeGetValue(e.Key + "-args", ""));
						break;
					default:
						break;
				}
			}
		}

		/// <summary>
		/// Classifies each callback that is present; ones that already have a Type are left alone
		/// by OxideCallback.Rebuild.
		/// </summary>
		public void Rebuild()
		{
			if (this.WhenDismissed != null) {
				this.WhenDismissed.Rebuild();
			}

			if (this.WhenExpires != null) {
				this.WhenExpires.Rebuild();
			}

			if (this.WhenInvoked != null) {
				this.WhenInvoked.Rebuild();
			}

			if (this.WhenSnoozed != null) {
				this.WhenSnoozed.Rebuild();
			}
		}
	}
}
