/*
 * Tweet composer popup. Init fills the editable text and shows a follow button unless following
 * was already recorded. Sending posts the text, logs analytics and closes. Following sends a
 * follow request, logs analytics, stores the followed flag and hides the button.
 */
using UnityEngine;

public class TweetPopup : Popup 
{
    [SerializeField]
    private UILabel messageLabel;
    [SerializeField]
    private UIInput textInput;

    [SerializeField]
    private PopupButton followButton;

    public void Init(string message)
    {
        this.textInput.value = message;
        this.followButton.gameObject.SetActive(!GamePrefs.isTwitterFollowed);
    }

    void OnClickTweet(MenuButton.ClickEvent e)
    {
        var tweetMessage = textInput.value;
        // Empty text is not posted, but the analytics event and closing still happen.
        if (tweetMessage.Length > 0 )
        {
            TwitterSDK.ForcePostStatusUpdate(tweetMessage);
        }

        MonoSingleton<Analytics>.instance.TrackOnlySwrve("social.tweet.race_results.tweet_popup.send", null);

        OnClickBack();
    }

    void OnClickTwitterFollow(MenuButton.ClickEvent e)
    {
        MonoSingleton<Analytics>.instance.TrackOnlySwrve("social.twitter.follow.from_tweet_popup", null);

        // Uses the Twitter REST endpoint friendships/create as a POST to follow the account named
        // below.
        string method = "post";
        string url = "/1.1/friendships/create.json";
        var @params = new System.Collections.Generic.Dictionary<string, string>();
        @params.Add("screen_name", "examplestudio");
        @params.Add("follow", "true");
        TwitterSDK.PerformRequest(method, url, @params);

        // The flag is saved once the request is issued, so Init keeps the button hidden in later
        // popups.
        GamePrefs.isTwitterFollowed = true;
        GamePrefs.Save();
        this.followButton.gameObject.SetActive(false);
    }
}
