using UnityEngine;

/// <summary>
/// The "you versus them" banner: both names, shown from loading until a few seconds into the race.
/// Its countdown holds while the game is paused.
/// </summary>
public class OneVsOneStrip : MonoBehaviour
{
	/// <summary>Seconds the banner stays after the start.</summary>
	public float showAfterStart = 2f;

	[SerializeField] private UILabel playerLabel;
	[SerializeField] private UILabel opponentLabel;

	public bool isPaused;

	private float hideIn = -1f;

	public void Init(Profile me, OpponentDetails opponent)
	{
		hideIn = -1f;
		if (playerLabel != null)
		{
			playerLabel.text = me != null ? me.name : string.Empty;
		}
		if (opponentLabel != null)
		{
			opponentLabel.text = opponent != null ? opponent.name : string.Empty;
		}
	}

	public void RaceStarted()
	{
		hideIn = showAfterStart;
	}

	private void Update()
	{
		if (hideIn >= 0f && !isPaused)
		{
			hideIn -= Time.deltaTime;
			if (hideIn < 0f)
			{
				gameObject.SetActive(false);
			}
		}
	}
}
