/*
 * Fills the row for a challenge marked for deletion: the opponent's username, and the list index
 * on the delete button.
 */
using UnityEngine;

public class PvPChallengesItemDeleted : PvPChallengesItemPlayer
{
    public UILabel userName;
    public MenuButton profileButton;
    public MenuButton deleteButton;

    public override void Setup(Drasania.Net.Challenge challenge, int challengeIndex)
    {
        userName.text = challenge.opponent.username;

        deleteButton.SetArgument(0, challengeIndex.ToString());
    }
}
