/*
 * Common base of the four player sub-views. Each one supplies Setup, while the base holds the
 * profile picture and a level badge created on first need.
 */
using UnityEngine;

public abstract class PvPChallengesItemPlayer : MonoBehaviour
{
    [HideInInspector]
    public LevelBadge levelBadge;
    public UISprite profilePicture;

    public abstract void Setup(Drasania.Net.Challenge challenge, int challengeIndex);

    /// <summary>
    /// Creates the badge once and reuses it on later calls. A new badge is parented to this view at
    /// 0.45 scale and offset (78, 20). Returns false only when LevelBadge.Instantiate yields no
    /// badge.
    /// </summary>
    public bool InitBadge()
    {
        if (levelBadge == null)
        {
            this.levelBadge = LevelBadge.Instantiate();
            if (levelBadge)
            {
                Transform levelBadgeTransform = levelBadge.transform;
                GameObjectTools.AddChild(transform, levelBadgeTransform);
                levelBadgeTransform.localScale = new Vector3(0.45f, 0.45f, 0.45f);
                levelBadgeTransform.localPosition = new Vector2(78f, 20f);
            }
            else
            {
                return false;
            }
        }

        return true;
    }
}
