/*
 * Fills the collect variant of a challenge row: the win-loss record, the opponent's names, the
 * taunt indicator, and the list index on the collect and delete buttons.
 */
using UnityEngine;

public class PvPChallengesItemCollect : PvPChallengesItemPlayer
{
    public MenuButton collectButton;
    public MenuButton deleteButton;
    public MenuButton profileButton;
    public UILabel record;

    public UILabel userName;
    public UILabel fullName;
    public UISprite tauntBubble;

    public override void Setup(Drasania.Net.Challenge challenge, int challengeIndex)
    {
        SetRecord(challenge.wins, challenge.losses);
        userName.text = challenge.opponent.username;
        string name = challenge.opponent.name;
        // The follow manager may replace name through the ref argument, using the opponent's
        // social ids; otherwise name keeps the opponent's own name.
        MonoSingleton<TurboNet>.instance.followManager.SetRealNameIfFriend(challenge.opponent.facebookId, challenge.opponent.twitterId, challenge.opponent.twitterHandle, ref name);
        fullName.text = name;
        UIButton button = profileButton.GetComponent<UIButton>();
        button.tweenTarget = null;
        tauntBubble.enabled = !string.IsNullOrEmpty(challenge.opponentTaunt);

        collectButton.SetArgument(0, challengeIndex.ToString());
        deleteButton.SetArgument(0, challengeIndex.ToString());
    }

    /// <summary>
    /// Wins fill format argument 0 and losses argument 1 of the localized text. Nothing happens
    /// when no record label is assigned.
    /// </summary>
    private void SetRecord(long wins, long losses)
    {
        if (record)
        {
            string text = Language.GetTranslatedText("ACTIVECHALLENGES_RECORD");
            this.record.text = string.Format(text, wins, losses);
        }
    }
}
