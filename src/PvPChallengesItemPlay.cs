/*
 * Fills the play variant of a challenge row, which also covers a challenge that has no opponent.
 */
using System;
using UnityEngine;

public class PvPChallengesItemPlay : PvPChallengesItemPlayer
{
    public MenuButton playButton;
    public MenuButton deleteButton;
    public MenuButton profileButton;
    public UILabel record;

    public UILabel userName;
    public UILabel fullName;
    public UISprite tauntBubble;

    public override void Setup(Drasania.Net.Challenge challenge, int challengeIndex)
    {
        // The record is formatted first. For a challenge without an opponent, the branch below
        // blanks it again, clears the full name and shows "Random" as the username.
        SetRecord(challenge.wins, challenge.losses);

        if (challenge.opponent == null)
        {
            userName.text = "Random";
            fullName.text = string.Empty;
            record.text = string.Empty;
        }
        else
        {
            userName.text = challenge.opponent.username;
            string name = challenge.opponent.name;
            MonoSingleton<TurboNet>.instance.followManager.SetRealNameIfFriend(challenge.opponent.facebookId, challenge.opponent.twitterId, challenge.opponent.twitterHandle, ref name);
            fullName.text = name;
        }

        tauntBubble.enabled = !string.IsNullOrEmpty(challenge.opponentTaunt);

        // Play and delete receive the row's list index as text in argument 0.
        playButton.SetArgument(0, challengeIndex.ToString());
        deleteButton.SetArgument(0, challengeIndex.ToString());
    }

    /// <summary>
    /// Same record formatting as the other variants. Nothing happens when no record label is
    /// assigned.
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
