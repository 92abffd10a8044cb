using System;
using System.Collections.Generic;
using syvodex.Oxide;

namespace Snarl50
{
	public class HistoryItem
	{
		public HistoryItem( Notification notification )
		{
			this.Notification = notification;
			// Local time of when the item was added to the history.
			this.TimeStamp = DateTime.Now;
		}

		public Notification Notification = null;
		public DateTime TimeStamp = DateTime.MinValue;
	}

	public class NotificationHistory
	{
		public List<HistoryItem> Items = new List<HistoryItem>();

		public void Add( Notification notification )
		{
			// Caps the history at 1000 items: at 1000 the oldest is dropped before the new one is
			// added, so the count never exceeds 1000.
			if( this.Items.Count > 999 ) this.Items.RemoveAt( 0 );
			this.Items.Add( new HistoryItem( notification ) );
		}

		// generates a list of the history for Oxide
		public List<syvodex.Oxide.NotificationInfo> AsOxideList
		{
			get
			{
				List<syvodex.Oxide.NotificationInfo> notifications = new List<syvodex.Oxide.NotificationInfo>();
				// Notifications from protected apps are always left out, so this list can be
				// shorter than Items.
				foreach( HistoryItem item in this.Items ) if( item.Notification.App.IsProtected == false ) notifications.Add( new syvodex.Oxide.NotificationInfo( item ) );

				return notifications;
			}
		}
	}
}
