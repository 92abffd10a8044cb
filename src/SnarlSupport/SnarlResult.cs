using syvodex.Oxide;
using Snarl50;
using System;

namespace SnarlSupport
{
	/// <summary>
	/// A more structured way of responding to requests
	/// </summary>
	public class SnarlResult
	{
		/// <summary>
		/// The default is negative and absent from the Success list, so a result that is never
		/// filled in reads as a failure.
		/// </summary>
		public SnarlStatusCodes StatusCode = SnarlStatusCodes.NotInitialised;
		public string Message = "";
		public int Token;
		public syvodex.Oxide.NotificationInfo Notification;

		public SnarlResult(SnarlStatusCodes statusCode) : this(statusCode, "", 0) { }
		/// <summary>
		/// This chains to the two-argument constructor. Because NotInitialised is negative, Token
		/// stays 0.
		/// </summary>
		public SnarlResult() : this(SnarlStatusCodes.NotInitialised, "") { }

		/// <summary>
		/// Return a result containing an IntPtr value integer, which will be treated as a token when returning
		/// legacy SNL50 values.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static SnarlResult SuccessWithValue(int value)
		{
			return new SnarlResult(SnarlStatusCodes.Success, "", value);
		}

		public SnarlResult(SnarlStatusCodes statusCode, string message)
		{
			this.StatusCode = statusCode;
			this.Message = message;
			// A positive value is a token, not a code. For example, 42 gives Token 42 and
			// StatusCode Success. The three-argument constructor does no such folding.
			if (statusCode > 0)
			{
				this.Token = (int)statusCode;
				this.StatusCode = SnarlStatusCodes.Success;
			}
		}

		public SnarlResult(SnarlStatusCodes statusCode, string message, int token)
		{
			this.StatusCode = statusCode;
			this.Message = message;
			this.Token = token;
		}

		public SnarlResult(SnarlStatusCodes statusCode, string message, Notification notification)
		{
			this.StatusCode = statusCode;
			this.Message = message;
			this.Token = notification.Token;
			this.Notification = new syvodex.Oxide.NotificationInfo(notification);
		}

		/// <summary>
		/// Determine if the outcome was successful. This isn't affected by the existence of the Notification value
		/// even if the request was for a new or replacement notification as it is possible for some error to
		/// occur that means nothing was actually done.
		/// 
		/// Note that Success might be successful, but in terms of what the caller would expect it to 
		/// return might NOT be actually successfull.
		/// </summary>
		public bool Success
		{
			get
			{
				switch (this.StatusCode)
				{
					// Several negative codes count as success here, e.g. Logged, ERROR_USER_AWAY,
					// NothingToDo and OsdNotRunning.
					case SnarlStatusCodes.CoalescedExisting:
					case SnarlStatusCodes.Created:
					case SnarlStatusCodes.ERROR_USER_AWAY:
					case SnarlStatusCodes.Logged:
					case SnarlStatusCodes.NothingToDo:
					case SnarlStatusCodes.OsdNotRunning:
					case SnarlStatusCodes.Scheduled:
					case SnarlStatusCodes.Success:
					case SnarlStatusCodes.Updated:
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Return a result code compatible with legacy codes
		/// </summary>
		public SnarlStatusCodes CompatibleStatusCode
		{
			get
			{
				return this.Success ? SnarlStatusCodes.Success : this.StatusCode;
			}
		}

		public SnarlStatusCodes LegacyResultAsStatusCode
		{
			// When the result succeeded, this casts a token, which usually matches no named
			// member.
			get { return (SnarlStatusCodes)this.LegacyResult; }
		}

		public int LegacyResult
		{
			// Example: Created with Token 7 gives 7, plain Success with no token gives 0, and
			// AccessDenied gives -121.
			get { return this.Success ? this.Token : (int)this.StatusCode; }
		}
	}
}
