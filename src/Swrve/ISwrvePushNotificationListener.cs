/*
 * Callback interface that receives a push notification's payload as a string-keyed dictionary,
 * both when it arrives and when the app is opened from it.
 */
using System.Collections.Generic;

namespace Swrve
{
	public interface ISwrvePushNotificationListener
	{
		void OnNotificationReceived(Dictionary<string, object> notificationJson);
		void OnOpenedFromPushNotification(Dictionary<string, object> notificationJson);
	}
}
