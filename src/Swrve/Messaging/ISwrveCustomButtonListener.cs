/*
 * Listener called with a message button's custom action string.
 */
namespace Swrve.Messaging
{
	public interface ISwrveCustomButtonListener
	{
		void OnAction(string customAction);
	}
}
