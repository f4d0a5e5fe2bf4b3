/*
 * Fills the versus loading panel with a tip and the names and avatars of the local player and the
 * current challenge's opponent. Avatars arrive through callbacks on an AvatarManager that Update
 * polls each frame, so textures appear once loaded. With no opponent, the label shows "Random" and
 * no opponent avatar is requested.
 */
using static Drasania.Net.Challenge;
using UnityEngine;

public class VersusLoading : MonoBehaviour
{
    public UILabel tipText;

    public UITexture playerProfile;
    public UILabel playerName;

    public UITexture opponentProfile;
    public UILabel opponentName;

    AvatarManager avatarManager;

    public void Show()
    {
        gameObject.SetActive(true);

        int cash = Mathf.RoundToInt(2f);
        tipText.text = Language.GetTranslatedText("LOADINGSCREEN_VERSUS_TIP", cash );

        ChallengeController challengeController = MonoSingleton<ChallengeController>.instance;
        User opponent = challengeController.currentChallenge.opponent;

        // Show creates a fresh manager; its callbacks replace a texture only when one arrived,
        // otherwise the existing image stays.
        avatarManager = new AvatarManager();
        if(opponent == null)
        {
            opponentName.text = "Random";
        }
        else
        {
            opponentName.text = opponent.username;
            avatarManager.GetAvatar(opponent.ToProfile(), (avatar) =>
            {
                if (avatar.texture != null)
                {
                    opponentProfile.mainTexture = avatar.texture;
                }
            });
        }

        PublicProfile local = PublicProfile.GetMe();
        avatarManager.GetAvatar(local, (avatar) =>
        {
            if (avatar.texture != null)
            {
                playerProfile.mainTexture = avatar.texture;
            }
        });
        playerName.text = local.name;
    }

    void Update()
    {
        avatarManager.Poll();
    }
}
