/*
 * Listener notified when a message triggers, with a method to dismiss the current one.
 */
namespace Swrve.Messaging
{
	public interface ISwrveTriggeredMessageListener
	{
		void OnMessageTriggered(SwrveMessage message);
		void DismissCurrentMessage();
	}
}
