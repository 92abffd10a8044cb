/*
 * Receives WM_COPYDATA messages in a window procedure and turns several legacy inter-process
 * formats into query-style request strings for SnarlGlobals.DoRequest. CustomWndProc picks the
 * format from dwData. Value 2 selects one of two fixed-layout structs by exact byte size.
 * 0x534E4C02 selects a command plus a "#?" and "::" delimited packet. 0x534E4C03 to 0x534E4C05
 * select a UTF-8 request string checked against the transport password setting. Each path builds a
 * string such as "notify?title=..&text=..", names the sender by process id and by an app signature
 * taken from the sending window's executable, then maps DoRequest's status back to the reply that
 * format expects. Messages 1065 to 1073 go to the notification roster.
 */
using Melon;
using Melon.Crypto;
using syvodex.libSnarl;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Web;

namespace Snarl50
{
	public class MainWindow : CustomWindow
	{
		/// <summary>
		/// Win32 message number of WM_COPYDATA.
		/// </summary>
		public const int	WM_COPYDATA		= 0x004A;
		
		#region Custom Window Proc

		public override IntPtr CustomWndProc(IntPtr hWnd, UInt32 msg, IntPtr wParam, IntPtr lParam)
		{
			switch (msg)
			{
				case WM_COPYDATA:
					// lParam points at the sender's COPYDATASTRUCT, and the data it references is
					// only valid while this message is being handled. Each path therefore copies
					// or marshals what it needs before returning.
					COPYDATASTRUCT copyDataStruct = (COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(COPYDATASTRUCT));
					var retVal = SnarlSupport.SnarlStatusCodes.NotInitialised;
					// dwData selects the wire format. The values 0, 1 and 3 are answered with
					// InvalidHeader, and unknown values get 0.
					switch (copyDataStruct.dwData.ToInt32())
					{
						case 0:
							return (IntPtr)(int)SnarlSupport.SnarlStatusCodes.InvalidHeader;

						case 1:
							return (IntPtr)(int)SnarlSupport.SnarlStatusCodes.InvalidHeader;

						case 2:
							MResult result;
							// The two struct layouts are told apart only by cbData matching their
							// marshalled size. Any other size replies NotImplemented.
							if (copyDataStruct.cbData == Marshal.SizeOf(typeof(SNARLSTRUCT)))
							{
								result = processSnarlStruct(copyDataStruct.lpData, wParam);
							}
							else
							{
								if (copyDataStruct.cbData == Marshal.SizeOf(typeof(SNARLSTRUCTEX)))
									result = processSnarlStructEx(copyDataStruct.lpData, wParam);
								else
									result = MResult.NotImplemented;
							}
							// MResult is a uint whose error values have the top bit set. It is
							// converted to int before it becomes the pointer-sized reply.
							return (IntPtr)Formatting.UIntToInt((uint)result);

						case 3:
							return (IntPtr)(int)SnarlSupport.SnarlStatusCodes.InvalidHeader;

						// WIN32 IPC V1.0 / Snarl 3.1
						case 0x534E4C02:
							int retVali = 0;
							// A size mismatch replies 0, the same reply processSnarlMsg gives for
							// an unhandled command.
							if (copyDataStruct.cbData == Marshal.SizeOf(typeof(SNARLMSG)))
							{
								retVali = processSnarlMsg(copyDataStruct.lpData, wParam);
							}
							else
								retVali = 0;
							return (IntPtr)retVali;

						// As used by Snarl.NET, Quick Snarl and Snarl.Js
						case 0x534E4C03:
							// Transport version 3 replies with CompatibleStatusCode, while
							// versions 4 and 5 reply with StatusCode. The version is also passed
							// on to the Request.
							retVal = processWin32IPCV5(copyDataStruct.lpData, copyDataStruct.cbData, wParam, 3).CompatibleStatusCode;
							return (IntPtr)(int)retVal;

						// As used by Snarly
						case 0x534E4C04:
							retVal = processWin32IPCV5(copyDataStruct.lpData, copyDataStruct.cbData, wParam, 4).StatusCode;
							return (IntPtr)(int)retVal;

						case 0x534E4C05:
							retVal = processWin32IPCV5(copyDataStruct.lpData, copyDataStruct.cbData, wParam, 5).StatusCode;
							return (IntPtr)(int)retVal;
						default:
							return (IntPtr)0;
					}

				default:
					// Bounds are exclusive, so 1065 through 1073 are forwarded. The message number
					// is cast to an OSD code, and lParam is passed before wParam.
					if ((msg > 1064) && (msg < 1074))
					{
						SnarlGlobals.NotificationRoster.HandleOSDCallback((SnarlOSD.OSDNotificationCodes)msg, (int)lParam, (int)wParam);
						return IntPtr.Zero;
					}
					else
					{
						return base.CustomWndProc(hWnd, msg, wParam, lParam);
					}
			}
		}
		#endregion
		
		#region Version 5 IPC processing
		/// <summary>
		/// Copies cbData bytes from the sender, decodes them as UTF-8 and keeps only the text
		/// before the first NUL. For example, "register?app-sig=x\0\0" becomes
		/// "register?app-sig=x". The Request is then authenticated against the Win32 transport
		/// settings, and only a fully accepted request reaches DoRequest. Any exception from
		/// DoRequest becomes a Failed result carrying its message.
		/// </summary>
		SnarlSupport.SnarlResult processWin32IPCV5(IntPtr lpData, int cbData, IntPtr senderPid, int transportVersion) {
			
			// Get the passed reference string
			var refBuffer = new byte[cbData];
			// The bytes are copied into managed memory first because lpData belongs to the sender.
			Marshal.Copy(lpData, refBuffer, 0, cbData);
			var refString = Encoding.UTF8.GetString(refBuffer);
			// truncate the buffer at the first NULL terminator
			// this is a bit of a hack, but it'll work for now
			var znTerm = refString.IndexOf('\0');
			// IndexOf returns -1 when there is no NUL, and then the whole string is kept.
			if (znTerm > -1)
				refString = refString.Substring(0, znTerm);
				
			// Pass to DoRequest
			var request = new Request(refString, (int)senderPid, transportVersion);


            // Check if secured
            if (SnarlGlobals.Settings.IsWin32TransportSecured)
            {
                // If secured, we must have an authentication string
                if (request.AuthTypeKeyAndSalt == "")
                {
                    // With security on, a request with no authentication part is rejected before
                    // any hashing is tried.
                    return new SnarlSupport.SnarlResult(SnarlSupport.SnarlStatusCodes.AuthenticationMismatch,
                                                        "Authentication required");
                }
            }
            // Otherwise, make sure it's not secured
            else
            {
                // With security off, a request that carries authentication is rejected too, so
                // both sides must agree on the setting.
                if (request.AuthTypeKeyAndSalt != "")
                {
                    return new SnarlSupport.SnarlResult(SnarlSupport.SnarlStatusCodes.AuthenticationMismatch,
                                                        "Authentication supplied but not required");
                }
            }


            // Check authentication
            if (SnarlGlobals.Settings.IsWin32TransportSecured)
            {
                // The configured password is checked against the request's hash algorithm, key and
                // salt.
                var authResult = CryptoHelpers.Authenticate(SnarlGlobals.Settings.Win32TransportPassword, request.AuthTypeKeyAndSalt);
				// Only Success breaks out to processing, and each other listed result returns its
				// own status at once.
				switch (authResult)
				{
                    case AuthenticationResults.Success:
                        break;

                    case AuthenticationResults.InvalidHashAlgorithmKeyAndSalt:
                        return new SnarlSupport.SnarlResult(SnarlSupport.SnarlStatusCodes.InvalidArg,
                                                            "Invalid hash algorithm, key or salt");

                    case AuthenticationResults.Mismatch:
                        return new SnarlSupport.SnarlResult(SnarlSupport.SnarlStatusCodes.AuthenticationFailure,
                                                            "Authentication failed");

                    // A missing password and a missing hash description both report ArgMissing.
                    case AuthenticationResults.NoPassword:
                    case AuthenticationResults.NoHashAlgorithmKeyAndSalt:
                        return new SnarlSupport.SnarlResult(SnarlSupport.SnarlStatusCodes.ArgMissing,
                                                            "Missing hash algorithm, key or salt");

                    case AuthenticationResults.UnknownHashAlgorithm:
                        return new SnarlSupport.SnarlResult(SnarlSupport.SnarlStatusCodes.HashTypeMismatch,
                                                            "Unknown hashing algorithm");
				}
			}
			
			// This placeholder is always replaced, either by DoRequest's result or by the Failed
			// result in the catch.
			SnarlSupport.SnarlResult res = new SnarlSupport.SnarlResult(SnarlSupport.SnarlStatusCodes.NotInitialised);
			try
			{
				res = SnarlGlobals.DoRequest(request);
			}
			catch (Exception e)
			{
				// The exception message is prefixed with the method name and returned as a Failed
				// result.
				res = new SnarlSupport.SnarlResult(SnarlSupport.SnarlStatusCodes.Failed, "processWin32IPCV5: "+e.Message);
			}
			return res;
		}
		#endregion
		
		#region Win32 IPCM v1.0
		
		/// <summary>
		/// Two 4-byte integers followed by a 4096-character inline string. With the default ANSI
		/// character set this marshals to 8 + 4096 = 4104 bytes, which cbData must equal exactly.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		struct SNARLMSG
		{
			[MarshalAs(UnmanagedType.I4)]
			public Int32 Cmd;
			[MarshalAs(UnmanagedType.I4)]
			public Int32 Token;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4096)]
			public string PacketData;
		}
		
		/// <summary>
		/// processSnarlMsg acts on RegisterApp, UnregisterApp and Notify only, and every other
		/// command replies 0.
		/// </summary>
		enum SnarlMsgCommands
		{
			RegisterApp				= 1,
			UnregisterApp			= 2,
			UpdateApp				= 3,
			SetCallback				= 4,
			AddClass				= 5,
			RemoveClass				= 6,
			Notify					= 7,
			UpdateNotification		= 8,
			HideNotification		= 9,
			IsNotificationVisible	= 10,
			LastError				= 11
		}
		
		/// <summary>
		/// Splits PacketData on "#?" into pairs and splits each pair at its first "::". For
		/// example, "title::Hi#?text::a::b" yields title=Hi and text=a::b. The pairs are rejoined
		/// as key=value arguments with the values escaped by MakeSnarlSafe, then sent as a version
		/// 2 Request built for the command.
		/// </summary>
		int processSnarlMsg(IntPtr lpStruct, IntPtr senderPid)
		{
			var incoming = (SNARLMSG)Marshal.PtrToStructure(lpStruct, typeof(SNARLMSG));
			
			
			// turn string data into dictionary
			var packetKeyValues = new Dictionary<string, string>();
			// RemoveEmptyEntries drops empty segments, such as those left by a leading, trailing
			// or doubled "#?".
			var packetKeyValPairs = incoming.PacketData.Split(new string[] {"#?"},
			                                                  StringSplitOptions.RemoveEmptyEntries);
			foreach (var pair in packetKeyValPairs)
			{
				var KvPair = pair.Split(new string[] {"::"},
				                        2,
				                        StringSplitOptions.RemoveEmptyEntries);
				// A pair with no "::", or with an empty key or value, splits into fewer than two
				// parts and is skipped. A repeated key keeps its last value.
				if (KvPair.Length == 2)
					packetKeyValues[KvPair[0]] = KvPair[1];
			}

            // create argument string
            var reqArgs = new StringBuilder();
            // Only values are escaped, so keys are passed through as sent.
            foreach (var kv in packetKeyValues)
                reqArgs.AppendFormat("{0}={1}&", kv.Key, SnarlGlobals.MakeSnarlSafe(kv.Value));

            // Trim trailing ampersand
            var args = reqArgs.ToString().TrimEnd(new char[]{'&'});
            
            var result = SnarlSupport.SnarlStatusCodes.NotInitialised;
            
            // Cmd is cast to the enum without a range check, so unknown numbers reach the default
            // case.
            switch ((SnarlMsgCommands)incoming.Cmd)
            {
            	case SnarlMsgCommands.RegisterApp:
            		// A positive status is returned as the reply, and zero or negative becomes 0.
            		result = SnarlGlobals.DoRequest(new Request("register?" + args, (int)senderPid, 2)).LegacyResultAsStatusCode;
            		return (result>0) ? (int)result : 0;
            		
            	case SnarlMsgCommands.UnregisterApp:
            		// The token travels in the struct rather than the packet. A status of 0
            		// replies -1, and any other status replies 0.
            		result = SnarlGlobals.DoRequest(new Request("unregister?token="+incoming.Token.ToString(), (int)senderPid, 2)).LegacyResultAsStatusCode;
            		return ((result==0) ? -1 : 0);
            		
            	case SnarlMsgCommands.Notify:
                    // The struct's token is put before the packet arguments, so "text::Hi" with
                    // token 7 becomes "notify?token=7&text=Hi".
                    var v4args = String.Format("notify?token={0}&{1}", incoming.Token.ToString(), args);
					result = SnarlGlobals.DoRequest(new Request(v4args, (int)senderPid, 2)).LegacyResultAsStatusCode;
					return (result>0) ? (int)result : 0;
					
				default:
					return 0;
            }
		}
		#endregion
		
		#region Win32 IPCM Classic
		
		/// <summary>
		/// Four 4-byte integers and three 1024-character strings, which is 16 + 3 × 1024 = 3088
		/// bytes with ANSI characters. It differs from SNARLSTRUCTEX's size, which is how
		/// CustomWndProc tells the two apart.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		struct SNARLSTRUCT
		{
			[MarshalAs(UnmanagedType.I4)]
			public Int32 Cmd;
			[MarshalAs(UnmanagedType.I4)]
			public Int32 Id;
			[MarshalAs(UnmanagedType.I4)]
			public Int32 Timeout;
			[MarshalAs(UnmanagedType.I4)]
			public Int32 LngData2;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
			public string Title;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
			public string Text;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
			public string Icon;
		}
		
		/// <summary>
		/// The same leading fields as SNARLSTRUCT plus three more strings and two integers: 16 + 6
		/// × 1024 + 8 = 6168 bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		struct SNARLSTRUCTEX
		{
			[MarshalAs(UnmanagedType.I4)]
			public Int32 Cmd;
			[MarshalAs(UnmanagedType.I4)]
			public Int32 Id;
			[MarshalAs(UnmanagedType.I4)]
			public Int32 Timeout;
			[MarshalAs(UnmanagedType.I4)]
			public Int32 LngData2;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
			public string Title;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
			public string Text;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
			public string Icon;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
			public string Class;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
			public string Extra;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
			public string Extra2;
			[MarshalAs(UnmanagedType.I4)]
			public Int32 Reserved1;
			[MarshalAs(UnmanagedType.I4)]
			public Int32 Reserved2;
		}
		
		/// <summary>
		/// SNARL_REVOKE_ALERT and SNARL_GET_REVISION share the value 9, so one switch case handles
		/// both.
		/// </summary>
		enum SnarlStructCommands
		{
			SNARL_SHOW						= 1,
			SNARL_HIDE						= 2,
			SNARL_UPDATE					= 3,
			SNARL_IS_VISIBLE				= 4,
			SNARL_GET_VERSION				= 5,
			SNARL_REGISTER_CONFIG_WINDOW	= 6,
			SNARL_REVOKE_CONFIG_WINDOW		= 7,
			SNARL_REGISTER_ALERT			= 8,
			SNARL_REVOKE_ALERT				= 9,
			SNARL_GET_REVISION				= 9,
			SNARL_REGISTER_CONFIG_WINDOW_2	= 0xA,
			SNARL_GET_VERSION_EX			= 0xB,
			SNARL_SET_TIMEOUT				= 0xC,
			SNARL_SET_CLASS_DEFAULT			= 0xD,
			SNARL_CHANGE_ATTR				= 0xE,
			SNARL_REGISTER_APP				= 0xF,
			SNARL_UNREGISTER_APP			= 0x10,
			SNARL_ADD_CLASS					= 0x11,
			SNARL_EX_SHOW					= 0x20,
			SNARL_SHOW_NOTIFICATION			= 0x21
		}
		
		/// <summary>
		/// Ok is 0 and every error value has its top bit set. Positive DoRequest statuses are also
		/// cast straight into this type as replies.
		/// </summary>
		enum MResult : uint
		{
			Ok				= 0,
			NotImplemented	= 0x80000001,
			OutOfMemory		= 0x80000002,
			InvalidArgs		= 0x80000003,
			NoInterface		= 0x80000004,
			BadPointer		= 0x80000005,
			BadHandle		= 0x80000006,
			Aborted			= 0x80000007,
			Failed			= 0x80000008,
			AccessDenied	= 0x80000009,
			TimedOut		= 0x8000000A,
			NotFound		= 0x8000000B,
			AlreadyExists	= 0x8000000C
		}
		
		/// <summary>
		/// Handles the classic struct. The sender's process id comes from the window handle in
		/// wParam, and transport version 0 is used. Show, update and visibility requests are keyed
		/// by Id, while registration requests are keyed by the app signature of a window.
		/// </summary>
		MResult processSnarlStruct(IntPtr lpStruct, IntPtr hWndFrom)
		{
			// The three strings are trimmed and escaped once here, so every case below can append
			// them directly.
			var incoming = (SNARLSTRUCT)Marshal.PtrToStructure(lpStruct, typeof(SNARLSTRUCT));
			
			// Tidy the incoming strings (shouldn't be any whitespace at begin and end) and escape
			// them for the request built from them, as the message path does
			incoming.Title = SnarlGlobals.MakeSnarlSafe(incoming.Title.Trim());
			incoming.Text = SnarlGlobals.MakeSnarlSafe(incoming.Text.Trim());
			incoming.Icon = SnarlGlobals.MakeSnarlSafe(incoming.Icon.Trim());
			
			
			var reqArgs = new StringBuilder();
			var result = SnarlSupport.SnarlStatusCodes.NotInitialised;
			
			// This pid goes into each Request except SNARL_UNREGISTER_APP's, which uses LngData2
			// instead.
			var senderPid = Win32.GetProcessFromHWND(hWndFrom).Id;
			
			var cmd = (SnarlStructCommands)incoming.Cmd;
			switch (cmd)
			{
				#region Notifications
				case SnarlStructCommands.SNARL_SHOW:
					reqArgs.Append("notify?");
                    reqArgs.AppendFormat("app-sig={0}&", getAppIdFromHWnd(hWndFrom));
                    // Empty strings and a Timeout of -1 are left out. The reply pair is added only
                    // when LngData2 and Id are both nonzero.
                    if (incoming.Title != "")
	                    reqArgs.AppendFormat("title={0}&", incoming.Title);
	                if (incoming.Text != "")
	                    reqArgs.AppendFormat("text={0}&", incoming.Text);
	                if (incoming.Icon != "")
	                    reqArgs.AppendFormat("icon={0}&", incoming.Icon);
	                if (incoming.Timeout != -1)
	                    reqArgs.AppendFormat("timeout={0}&", incoming.Timeout.ToString());
	                if ((incoming.LngData2 != 0) && (incoming.Id != 0))
	                    reqArgs.AppendFormat("reply-to={0}&reply-with={1}&", incoming.LngData2.ToString(), incoming.Id.ToString());
					
	                // The trailing '&' left by the last appended argument is trimmed before the
	                // request is made.
	                result = SnarlGlobals.DoRequest(new Request(reqArgs.ToString().TrimEnd(new char[] {'&'}), senderPid, 0)).LegacyResultAsStatusCode;
	                // A positive status is returned as the reply value itself. Zero or negative
	                // becomes Failed.
	                return ((result > 0) ? (MResult)result : MResult.Failed);
	                
				case SnarlStructCommands.SNARL_HIDE:
					// Hiding is no longer supported.
					return MResult.Ok;
					
				case SnarlStructCommands.SNARL_UPDATE:
					// Update doesn't support updating the app icon
					reqArgs.Append("update?");
					reqArgs.AppendFormat("token={0}&", incoming.Id.ToString());
					if (incoming.Title != "")
						reqArgs.AppendFormat("title={0}&", incoming.Title);
					if (incoming.Text != "")
						reqArgs.AppendFormat("text={0}&", incoming.Text);
					if (incoming.Icon != "")
						reqArgs.AppendFormat("icon={0}&", incoming.Icon);
						
					// 1 is an unknown error
					result = SnarlGlobals.DoRequest(new Request(reqArgs.ToString().TrimEnd(new char[] {'&'}), senderPid, 0)).LegacyResultAsStatusCode;
					// Any nonzero status counts as success, and zero replies 1.
					return (((int)result != 0)
					        ? MResult.Ok
					        : (MResult)1);
					
				case SnarlStructCommands.SNARL_IS_VISIBLE:
					reqArgs.Append("isvisible?");
					reqArgs.AppendFormat("token={0}&", incoming.Id.ToString());
					result = SnarlGlobals.DoRequest(new Request(reqArgs.ToString().TrimEnd(new char[] {'&'}), senderPid, 0)).LegacyResultAsStatusCode;
					return (((int)result != 0)
					        ? MResult.Ok
					        : (MResult)1);
				#endregion
					
				#region GET_VERSION
				case SnarlStructCommands.SNARL_GET_VERSION:
					// We're returning a Snarl 3.? result from earlier than that, so...
					return (MResult)(uint)Goodies.MakeLong(0, 5);
				#endregion
				
				#region App/Alert registration
				case SnarlStructCommands.SNARL_REGISTER_CONFIG_WINDOW:
					// When no sender window was given, LngData2 is treated as the window handle
					// for both the signature and the icon.
					var hwnd = (hWndFrom == IntPtr.Zero) ? (IntPtr)incoming.LngData2 : hWndFrom;
					reqArgs.Append("register?");
					reqArgs.AppendFormat("app-sig={0}&", getAppIdFromHWnd(hwnd));
					reqArgs.AppendFormat("title={0}&", incoming.Title);
					// The icon is saved from that window's process, and an empty path means no
					// icon argument is sent.
					var iconPath = SnarlGlobals.SaveIconFromPid(Win32.GetProcessFromHWND(hwnd).Id);
                    if (iconPath != "")
                    	reqArgs.AppendFormat("icon={0}&", iconPath);
                    if (incoming.LngData2 != 0)
                    	reqArgs.AppendFormat("config-hwnd={0}&", incoming.LngData2);
					result = SnarlGlobals.DoRequest(new Request(reqArgs.ToString().TrimEnd(new char[] {'&'}), senderPid, 0)).LegacyResultAsStatusCode;
					return ((result > 0) ? MResult.Ok : (MResult)1);
					
				case SnarlStructCommands.SNARL_REVOKE_CONFIG_WINDOW:
					// CONFIG_HWND seems to not be sent in the lpExtra2 member when being revoked.
					// To be somewhat useful we'll revoke whatever app is actually running that
					// window.
					reqArgs.Append("unregister?");
                    // The signature comes from the window in LngData2, not from the sender.
                    reqArgs.AppendFormat("app-sig={0}&", getAppIdFromHWnd((IntPtr)incoming.LngData2));
					result = SnarlGlobals.DoRequest(new Request(reqArgs.ToString().TrimEnd(new char[] {'&'}), senderPid, 0)).LegacyResultAsStatusCode;
					return (((int)result != 0)
					        ? MResult.Ok : (MResult)1);
					
				case SnarlStructCommands.SNARL_REGISTER_ALERT:
					reqArgs.Append("addevent?");
					reqArgs.AppendFormat("app-sig={0}&", getAppIdFromHWnd(hWndFrom));
					reqArgs.AppendFormat("id={0}&", incoming.Text);
					result = SnarlGlobals.DoRequest(new Request(reqArgs.ToString().TrimEnd(new char[] {'&'}), senderPid, 0)).LegacyResultAsStatusCode;
					// Only NotRegistered maps to NotFound, and every other status replies Ok.
					return ((result == SnarlSupport.SnarlStatusCodes.NotRegistered) ? MResult.NotFound : MResult.Ok);
					
				case SnarlStructCommands.SNARL_REVOKE_ALERT:
					// A LngData2 of 65534 asks for the revision. Any other value replies
					// NotImplemented.
					if (incoming.LngData2 == 65534)
						return (MResult)(uint)SnarlGlobals.Version.SystemRevision;
					return MResult.NotImplemented;
				
				case SnarlStructCommands.SNARL_REGISTER_CONFIG_WINDOW_2:
					reqArgs.Append("register?");
					reqArgs.AppendFormat("app-sig={0}&", getAppIdFromHWnd(hWndFrom));
					reqArgs.AppendFormat("title={0}&", incoming.Title);
					// Text is preferred over Icon as the icon path. The icon argument is always
					// appended, even when both are empty.
					reqArgs.AppendFormat("icon={0}&", ((incoming.Text != "") ? incoming.Text : incoming.Icon));
					if ((incoming.LngData2 != 0) && (incoming.Id != 0))
						reqArgs.AppendFormat("reply-to={0}&reply-with={1}&", incoming.LngData2.ToString(), incoming.Id.ToString());
					result = SnarlGlobals.DoRequest(new Request(reqArgs.ToString().TrimEnd(new char[] {'&'}), senderPid, 0)).LegacyResultAsStatusCode;
					// A positive status replies Ok, and zero or negative replies Aborted.
					return ((result <= 0) ? MResult.Aborted : MResult.Ok);
				#endregion
					
				#region GET_VERSION_EX
				case SnarlStructCommands.SNARL_GET_VERSION_EX:
					// Returning Snarl v3.6+ codes
					return (MResult)(uint)SnarlGlobals.Version.SystemVersion;
				#endregion
					
				#region (not implemented)
				case SnarlStructCommands.SNARL_SET_TIMEOUT:
				case SnarlStructCommands.SNARL_SET_CLASS_DEFAULT:
				case SnarlStructCommands.SNARL_CHANGE_ATTR:
					return MResult.NotImplemented;
				#endregion
				
				#region App/Alert registration
				case SnarlStructCommands.SNARL_REGISTER_APP:
					reqArgs.Append("register?");
					reqArgs.AppendFormat("app-sig={0}&", getAppIdFromHWnd(hWndFrom));
					reqArgs.AppendFormat("title={0}&", incoming.Title);
					reqArgs.AppendFormat("icon={0}&", ((incoming.Text != "") ? incoming.Text : incoming.Icon));
					if ((incoming.LngData2 != 0) && (incoming.Id != 0))
						reqArgs.AppendFormat("reply-to={0}&reply-with={1}&", incoming.LngData2.ToString(), incoming.Id.ToString());
					result = SnarlGlobals.DoRequest(new Request(reqArgs.ToString().TrimEnd(new char[] {'&'}), senderPid, 0)).LegacyResultAsStatusCode;
					return ((result <= 0) ? MResult.Aborted : MResult.Ok);
					
				case SnarlStructCommands.SNARL_UNREGISTER_APP:
					reqArgs.Append("unregister?");
					reqArgs.AppendFormat("app-sig={0}&", getAppIdFromHWnd(hWndFrom));
					// The request's process id is taken from LngData2. The status is ignored, and
					// the reply is always Ok.
					result = SnarlGlobals.DoRequest(new Request(reqArgs.ToString().TrimEnd(new char[] {'&'}), incoming.LngData2, 0)).LegacyResultAsStatusCode;
					return MResult.Ok;
				#endregion
				
				default:
					// No other commands apparently (well, not in the projects I looked at at least)
					//  - 0x22  Unknown MessageID
					//  - 0x2F  GetVersion (fake "ghost" command)
					// Not going to worry about them yet.
					return MResult.Ok;
			}
		}
		#endregion
		
		#region SnarlStructEx
		/// <summary>
		/// Handles the extended struct like SNARL_SHOW, and also maps Extra to a sound and Class to
		/// an event. It uses transport version 1.
		/// </summary>
		MResult processSnarlStructEx(IntPtr lpStruct, IntPtr hWndFrom)
		{
			var incoming = (SNARLSTRUCTEX)Marshal.PtrToStructure(lpStruct, typeof(SNARLSTRUCTEX));
					
			incoming.Title = SnarlGlobals.MakeSnarlSafe(incoming.Title.Trim());
			incoming.Text = SnarlGlobals.MakeSnarlSafe(incoming.Text.Trim());
			incoming.Icon = SnarlGlobals.MakeSnarlSafe(incoming.Icon.Trim());
			incoming.Class = SnarlGlobals.MakeSnarlSafe(incoming.Class.Trim());
			incoming.Extra = SnarlGlobals.MakeSnarlSafe(incoming.Extra.Trim());
			
			
			var reqArgs = new StringBuilder();
			var result = SnarlSupport.SnarlStatusCodes.NotInitialised;
			
			// SNARL_EX_SHOW uses this pid, while SNARL_SHOW_NOTIFICATION uses Reserved1 instead.
			var senderPid = Win32.GetProcessFromHWND(hWndFrom).Id;
			
			var cmd = (SnarlStructCommands)incoming.Cmd;
			switch (cmd)
			{
				case SnarlStructCommands.SNARL_EX_SHOW:
					reqArgs.Append("notify?");
                    reqArgs.AppendFormat("app-sig={0}&", getAppIdFromHWnd(hWndFrom));
                    if (incoming.Title != "")
	                    reqArgs.AppendFormat("title={0}&", incoming.Title);
	                if (incoming.Text != "")
	                    reqArgs.AppendFormat("text={0}&" , incoming.Text);
	                if (incoming.Icon != "")
	                    reqArgs.AppendFormat("icon={0}&" , incoming.Icon);
	                if (incoming.Timeout != -1)
	                    reqArgs.AppendFormat("timeout={0}&" , incoming.Timeout.ToString());
	                if ((incoming.LngData2 != 0) && (incoming.Id != 0))
	                    reqArgs.AppendFormat("reply-to={0}&reply-with={1}&" , incoming.LngData2.ToString() , incoming.Id.ToString());
	                if (incoming.Extra != "")
	                    reqArgs.AppendFormat("sound={0}&" , incoming.Extra);
	                if (incoming.Class != "")
	                    reqArgs.AppendFormat("event={0}&" , incoming.Class);
					result = SnarlGlobals.DoRequest(new Request(reqArgs.ToString().TrimEnd(new char[] {'&'}), senderPid, 1)).LegacyResultAsStatusCode;
					// A positive status is returned as the reply value, and zero or negative
					// becomes Failed.
					return ((result > 0) ? (MResult)result : MResult.Failed);
					
				case SnarlStructCommands.SNARL_SHOW_NOTIFICATION:
					reqArgs.Append("notify?");
                    reqArgs.AppendFormat("app-sig={0}&", getAppIdFromHWnd(hWndFrom));
                    if (incoming.Title != "")
	                    reqArgs.AppendFormat("title={0}&", incoming.Title);
	                if (incoming.Text != "")
	                    reqArgs.AppendFormat("text={0}&", incoming.Text);
	                if (incoming.Icon != "")
	                    reqArgs.AppendFormat("icon={0}&", incoming.Icon);
	                if (incoming.Timeout != -1)
	                    reqArgs.AppendFormat("timeout={0}&", incoming.Timeout.ToString());
	                if ((incoming.LngData2 != 0) && (incoming.Id != 0))
	                    reqArgs.AppendFormat("reply-to={0}&reply-with={1}&", incoming.LngData2.ToString(), incoming.Id.ToString());
	                if (incoming.Extra != "")
	                    reqArgs.AppendFormat("sound={0}&" , incoming.Extra);
	                if (incoming.Class != "")
	                    reqArgs.AppendFormat("event={0}&" , incoming.Class);
					// The process id for this command comes from Reserved1, not from the sender's
					// window.
					result = SnarlGlobals.DoRequest(new Request(reqArgs.ToString().TrimEnd(new char[] {'&'}), incoming.Reserved1, 1)).LegacyResultAsStatusCode;
					return ((result > 0) ? (MResult)result : MResult.Failed);
					
				default:
					// Other commands reply Ok without making a request.
					return MResult.Ok;
			}
		}
		#endregion
		
		#region Helper methods
		/// <summary>
		/// Builds a signature from the process behind the window. For example, C:\Apps\Foo.exe on
		/// machine PC1 gives "local.pc1.foo.exe" before MakeFriendlyAppIdentifier is applied. It
		/// returns an empty string when the process id is 0 or the module name cannot be read.
		/// </summary>
		string getAppIdFromHWnd(IntPtr hwnd)
		{
			var appIdentifier = "";
			var proc = Win32.GetProcessFromHWND(hwnd);
			if (proc.Id != 0)
			{
				try
				{
					appIdentifier = proc.MainModule.FileName;
				}
				catch (Exception)
				{
					// Get kicked out if we can't get the app's module name
				}
				if (appIdentifier != "")
					appIdentifier = SnarlGlobals.MakeFriendlyAppIdentifier("local."+Environment.MachineName.ToLower()+"."+System.IO.Path.GetFileName(appIdentifier).ToLower());
			}
			return appIdentifier;
		}
		
		#endregion

		/// <summary>
		/// Mirrors the Win32 COPYDATASTRUCT: a pointer-sized tag, the byte count, then the data
		/// pointer. Keeping dwData and lpData pointer-sized keeps the field offsets right on both
		/// 32-bit and 64-bit processes.
		/// </summary>
		struct 	COPYDATASTRUCT
		{
			public IntPtr	dwData;
			public int		cbData;
			public IntPtr	lpData;
		}
	}

	
}
