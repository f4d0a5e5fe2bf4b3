/*
 * References to one track button's label, badges, lock, leaderboard icon and bonus markers, which
 * TrackSelect fills in; trackDesc is read back when the button is clicked.
 */
using UnityEngine;

public class TrackSelectTrackButton : MonoBehaviour
{
	public TrackDescriptor trackDesc;
	public UILabel nameLabel;
	public GameObject spriteAce;
	public UISprite spriteAceDisabled;
	public GameObject spriteFinished;
	public UISprite spriteFinishedDisabled;
	public UISprite spriteLeaderboard;
	public UISprite spriteLock;
	public UIButton btnBackground;
	public BoxCollider boxCollider;
	public GameObject bonus;
	public GameObject one, two, three;
	public UISprite oneDisabled, twoDisabled, threeDisabled;
}
