/*
 * Fills the row for an incoming challenge invite with the opponent's username and taunt indicator.
 * The list index is passed to the play and delete buttons.
 */
using UnityEngine;

public class PvPChallengesItemInvite : PvPChallengesItemPlayer
{
    public MenuButton playButton;
    public MenuButton deleteButton;
    public MenuButton profileButton;

    public UILabel userName;
    public UISprite tauntBubble;

    public override void Setup(Drasania.Net.Challenge challenge, int challengeIndex)
    {
        userName.text = challenge.opponent.username;
        tauntBubble.enabled = !string.IsNullOrEmpty(challenge.opponentTaunt);

        playButton.SetArgument(0, challengeIndex.ToString());
        deleteButton.SetArgument(0, challengeIndex.ToString());
    }
}
