/*
 * Shows the localized invite-count header. A trailing plus marks that more invites exist than
 * counted, e.g. "5+".
 */
using UnityEngine;

public class PvPChallengesItemInviteCategory : MonoBehaviour
{
    [SerializeField] private UILabel inviteLabel;
    [SerializeField] private UILabel buttonLabel;

    public void SetNumberOfInvites(int invites, bool hasMoreInvites = false)
    {
        inviteLabel.text = Language.GetTranslatedText("PVPCHALLENGES_INVITETEXT", invites + (hasMoreInvites ? "+" : string.Empty));
    }
}
