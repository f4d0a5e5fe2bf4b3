using UnityEngine;

/// <summary>
/// The challenge clock on the HUD, as m:ss; red for the last ten seconds.
/// </summary>
public class PVPTimer : MonoBehaviour
{
	[SerializeField] private UILabel timeLabel;

	public float timeLeft { get; private set; }

	public void SetTime(float seconds)
	{
		timeLeft = Mathf.Max(0f, seconds);
		if (timeLabel != null)
		{
			int whole = Mathf.CeilToInt(timeLeft);
			timeLabel.text = string.Format("{0}:{1:00}", whole / 60, whole % 60);
			timeLabel.color = timeLeft <= 10f ? Color.red : Color.white;
		}
	}
}
