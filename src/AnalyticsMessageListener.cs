/*
 * Records which marketing message is on screen so that button actions can be attributed to it.
 * While a message shows, the popup blocks all input and ads are disabled. Dismissing the message
 * restores both and resets the name to unknown.
 */
using Swrve.Messaging;

public class AnalyticsMessageListener : ISwrveMessageListener
{
	private const string UnknownMessageName = "unknown";
	public string currentMessageName = UnknownMessageName;
	
	public void OnShow(SwrveMessageFormat format) 
	{
		MasterInput.EnablePopupBlocksAllInput();
        MonoSingleton<AdManager>.instance.mayShowAds = false;
        if (format != null && format.Message != null)
		{
			// A message without a name is recorded as unknown.
			currentMessageName = format.Message.Name ?? UnknownMessageName;
		}
	}

	public void OnShowing(SwrveMessageFormat format)
	{
	}

	public void OnDismiss(SwrveMessageFormat format) 
	{
        MonoSingleton<AdManager>.instance.mayShowAds = true;
        currentMessageName = UnknownMessageName;
		// Input is released on the next frame rather than at once.
		MasterInput.DisablePopupBlocksAllInputNextFrame();
	}
}
