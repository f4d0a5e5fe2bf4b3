/*
 * Fills the row for a challenge waiting on its opponent. It shows the record and the names, or
 * "Random" when there is no opponent, and sets up the poke, hide and delete buttons.
 */
using UnityEngine;

public class PvPChallengesItemWaiting : PvPChallengesItemPlayer
{
    public GameObject waitingNode;
    public MenuButton profileButton;
    public MenuButton deleteButton;
    public UILabel record;

    public UILabel userName;
    public UILabel fullName;

    public MenuButton pokeButton;
    public MenuButton hideButton;

    public override void Setup(Drasania.Net.Challenge challenge, int challengeIndex)
    {
        SetRecord(challenge.wins, challenge.losses);

        if (challenge.opponent != null)
        {
            userName.text = challenge.opponent.username;
            string name = challenge.opponent.name;
            MonoSingleton<TurboNet>.instance.followManager.SetRealNameIfFriend(challenge.opponent.facebookId, challenge.opponent.twitterId, challenge.opponent.twitterHandle, ref name);
            fullName.text = name;
        }
        else
        {
            userName.text = "Random";
            fullName.text = string.Empty;
        }

        pokeButton.SetArgument(0, challengeIndex.ToString());
        // Poke and delete receive the list index, but hide receives the challenge id.
        hideButton.SetArgument(0, challenge.challengeId);
        deleteButton.SetArgument(0, challengeIndex.ToString());

        // The challenge decides whether the poke button or the waiting indicator is shown.
        canPoke = challenge.CanPoke();
    }

    private void SetRecord(long wins, long losses)
    {
        if (record)
        {
            string text = Language.GetTranslatedText("ACTIVECHALLENGES_RECORD");
            this.record.text = string.Format(text, wins, losses);
        }
    }

    /// <summary>
    /// Write-only switch: true shows the poke button and hides the waiting node, and false does the
    /// reverse, so exactly one of the two is visible.
    /// </summary>
    public bool canPoke
    {
        set
        {
            pokeButton.gameObject.SetActive(value);
            waitingNode.SetActive(!value);
        }
    }
}
