using UnityEngine;

/// <summary>
/// Points at the leading opponent while it is out of the player's sight: the arrow sits at the
/// side the opponent is on and the label tells how far away it is, in metres.
/// </summary>
public class OpponentArrow : MonoBehaviour
{
	/// <summary>Closer than this the opponent is on screen and the arrow hides.</summary>
	public float showDistance = 12f;

	[SerializeField] private GameObject arrow;
	[SerializeField] private UILabel distanceLabel;

	public float distance { get; private set; }

	public void Set(ReplayBike opponent, PlayerBike player)
	{
		if (opponent == null || player == null)
		{
			return;
		}
		distance = opponent.riderPos.x - player.riderPos.x;
		bool show = Mathf.Abs(distance) > showDistance;
		if (arrow != null)
		{
			arrow.SetActive(show);
			arrow.transform.localRotation = Quaternion.Euler(0f, 0f, distance > 0f ? 0f : 180f);
		}
		if (distanceLabel != null)
		{
			distanceLabel.enabled = show;
			distanceLabel.text = Mathf.RoundToInt(Mathf.Abs(distance)) + "m";
		}
	}
}
