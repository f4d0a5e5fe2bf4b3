/*
 * Listener handed the app store URL of an install button; it returns a bool.
 */
namespace Swrve.Messaging
{
	public interface ISwrveInstallButtonListener
	{
		bool OnAction(string gameAppStoreUrl);
	}
}
