/*
 * Drives one row of the PvP challenges list. The row holds six alternative sub-views and an unread
 * marker. SetupInbox turns the row into an invite-count header. Setup picks one sub-view from the
 * challenge's status and reward, lets that sub-view fill its own labels and buttons, and then adds
 * the opponent's level badge, profile button argument and avatar. The opponent's user id is stored
 * so that an avatar arriving late can tell whether the row still shows the same opponent.
 */
using UnityEngine;

public class PvPChallengesItem : MonoBehaviour
{
    public PvPChallengesItemPlay play;
    public PvPChallengesItemCollect collect;
    public PvPChallengesItemWaiting waiting;
    public PvPChallengesItemInvite invite;
    public PvPChallengesItemInviteCategory inviteCategory;
    public PvPChallengesItemDeleted deleted;
    public GameObject marker;

    /// <summary>
    /// Set by Setup only when the challenge has an opponent. The avatar callback reads it to drop
    /// results meant for an earlier challenge shown on this row.
    /// </summary>
    public string userId { get; private set; }

    /// <summary>
    /// Shows only the invite-category header, e.g. 10 with hasMoreInvites gives "10+". The five
    /// player sub-views are hidden one by one here, because HideAll would also hide the header just
    /// enabled.
    /// </summary>
    public void SetupInbox(int numInvites, bool shouldMarkItem, bool hasMoreInvites)
    {
        inviteCategory.gameObject.SetActive(true);
        
        inviteCategory.SetNumberOfInvites(numInvites, hasMoreInvites);

        play.gameObject.SetActive(false);
        collect.gameObject.SetActive(false);
        waiting.gameObject.SetActive(false);
        invite.gameObject.SetActive(false);
        deleted.gameObject.SetActive(false);

        marker.SetActive(shouldMarkItem);
    }

    /// <summary>
    /// challengeIndex is passed to the chosen sub-view, which puts it on its buttons. avatarManager
    /// supplies the opponent's picture asynchronously.
    /// </summary>
    public void Setup(Drasania.Net.Challenge challenge, int challengeIndex, AvatarManager avatarManager, bool shouldMarkItem)
    {
        bool hasOpponent = challenge.opponent != null;

        if (hasOpponent)
        {
            this.userId = challenge.opponent.userId;
        }

        // Clears whatever an earlier Setup or SetupInbox left visible, so at most one sub-view
        // ends up active; none is active for an unknown status.
        HideAll();
        // The chosen branch fills these with its sub-view's picture and button. For an unknown
        // status they stay null, and the picture step below is skipped.
        UISprite profileSprite = null;
        UIButton profileButton = null;
        switch (challenge.status)
        {
            // Each case follows the same order: activate the sub-view and let it fill its fields.
            // With an opponent, create the badge before setting it and point the profile button at
            // the opponent's user id; without one, disable the profile button.
            case Drasania.Net.Challenge.Status.ToBeDeleted:
                deleted.gameObject.SetActive(true);
                deleted.Setup(challenge, challengeIndex);
                if (hasOpponent)
                {
                    deleted.InitBadge();
                    deleted.levelBadge.Set(challenge.opponent.level, challenge.opponent.paragon, challenge.opponent.levelProgress, GameObjectLayers.Menu);
                    deleted.profileButton.SetArgument(0, challenge.opponent.userId);
                    deleted.profileButton.enabled = true;
                }
                else
                {
                    deleted.profileButton.enabled = false;
                }
                profileButton = deleted.profileButton.GetComponent<UIButton>();
                profileSprite = deleted.profilePicture;
                break;
            case Drasania.Net.Challenge.Status.WaitingForOpponent:
                waiting.gameObject.SetActive(true);
                waiting.Setup(challenge, challengeIndex);
                if (hasOpponent)
                {
                    waiting.InitBadge();
                    waiting.levelBadge.Set(challenge.opponent.level, challenge.opponent.paragon, challenge.opponent.levelProgress, GameObjectLayers.Menu);
                    waiting.profileButton.SetArgument(0, challenge.opponent.userId);
                    waiting.profileButton.enabled = true;
                }
                else
                {
                    waiting.profileButton.enabled = false;
                }
                profileButton = waiting.profileButton.GetComponent<UIButton>();
                profileSprite = waiting.profilePicture;
                break;
            case Drasania.Net.Challenge.Status.Active:
            case Drasania.Net.Challenge.Status.Completed:
                // Active and Completed share this branch. A non-null rewardId selects the collect
                // view; otherwise the play view is shown.
                if (challenge.rewardId != null)
                {
                    collect.gameObject.SetActive(true);
                    collect.Setup(challenge, challengeIndex);
                    if (hasOpponent)
                    {
                        collect.InitBadge();
                        collect.levelBadge.Set(challenge.opponent.level, challenge.opponent.paragon, challenge.opponent.levelProgress, GameObjectLayers.Menu);
                        collect.profileButton.SetArgument(0, challenge.opponent.userId);
                        collect.profileButton.enabled = true;
                    }
                    else
                    {
                        collect.profileButton.enabled = false;
                    }
                    profileButton = collect.profileButton.GetComponent<UIButton>();
                    profileSprite = collect.profilePicture;
                }
                else
                {
                    play.gameObject.SetActive(true);
                    play.Setup(challenge, challengeIndex);
                    if (hasOpponent)
                    {
                        play.InitBadge();
                        play.levelBadge.Set(challenge.opponent.level, challenge.opponent.paragon, challenge.opponent.levelProgress, GameObjectLayers.Menu);
                        play.profileButton.SetArgument(0, challenge.opponent.userId);
                        play.profileButton.enabled = true;
                    }
                    else
                    {
                        play.profileButton.enabled = false;
                    }
                    profileButton = play.profileButton.GetComponent<UIButton>();
                    profileSprite = play.profilePicture;
                }
                break;
            case Drasania.Net.Challenge.Status.Invited:
                invite.gameObject.SetActive(true);
                invite.Setup(challenge, challengeIndex);
                if (hasOpponent)
                {
                    invite.InitBadge();
                    invite.levelBadge.Set(challenge.opponent.level, challenge.opponent.paragon, challenge.opponent.levelProgress, GameObjectLayers.Menu);
                    invite.profileButton.SetArgument(0, challenge.opponent.userId);
                    invite.profileButton.enabled = true;
                }
                else
                {
                    invite.profileButton.enabled = false;
                }
                profileButton = invite.profileButton.GetComponent<UIButton>();
                profileSprite = invite.profilePicture;
                break;
            default:
                // An unknown status leaves every sub-view hidden and only logs.
                Debug.LogError("Unknown challenge status: " + challenge.status);
                break;
        }

        marker.SetActive(shouldMarkItem);

        if (profileSprite != null)
        {
            // With no user id or no opponent, the placeholder sprite is used. It is written to all
            // four UIButton state sprites so that every button state shows it.
            if (string.IsNullOrEmpty(this.userId) || challenge.opponent == null)
            {
                profileSprite.spriteName = "unknown_profile_picture";

                if (profileButton)
                {
                    profileButton.normalSprite = "unknown_profile_picture";
                    profileButton.hoverSprite = "unknown_profile_picture";
                    profileButton.pressedSprite = "unknown_profile_picture";
                    profileButton.disabledSprite = "unknown_profile_picture";
                }
            }
            else
            {
                // The row may be reused for another challenge before the avatar arrives. The
                // callback sets the picture only while the stored userId still matches this
                // challenge's opponent, so a late result cannot overwrite a newer opponent's
                // avatar.
                avatarManager.GetAvatar(challenge.opponent.ToProfile(), (avatar) =>
                {
                    if (this.userId == challenge.opponent.userId)
                    {
                        AvatarManager.SetPicture(avatar.texture, profileSprite, null);
                    }
                });
            }
        }
    }

    /// <summary>
    /// Unlike SetupInbox, this also hides the invite header. The marker is left to the callers.
    /// </summary>
    private void HideAll()
    {
        play.gameObject.SetActive(false);
        collect.gameObject.SetActive(false);
        waiting.gameObject.SetActive(false);
        invite.gameObject.SetActive(false);
        inviteCategory.gameObject.SetActive(false);
        deleted.gameObject.SetActive(false);
    }
}
