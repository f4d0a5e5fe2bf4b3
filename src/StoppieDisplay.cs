using UnityEngine;

/// <summary>
/// Shows how long the player has been riding on the front wheel alone, once it passes a second,
/// and keeps the result up briefly after the rear wheel comes down.
/// </summary>
public class StoppieDisplay : MonoBehaviour
{
	[SerializeField] private UILabel timeLabel;

	private PlayerBike bike;
	private float stoppieTime;
	private float hideIn;

	public void Init(PlayerBike bike)
	{
		this.bike = bike;
		Hide();
	}

	public void Hide()
	{
		stoppieTime = 0f;
		hideIn = 0f;
		Show(false);
	}

	private void Update()
	{
		if (bike == null)
		{
			return;
		}
		// The same 0.2 s tolerance as LogicSystem's stoppie check.
		if (!bike.hasCrashed && bike.frontWheel.inAirForTime < 0.2f && bike.rearWheel.inAirForTime > 0.2f)
		{
			stoppieTime += Time.deltaTime;
			if (stoppieTime > 1f)
			{
				Show(true);
				if (timeLabel != null)
				{
					timeLabel.text = stoppieTime.ToString("0.0") + "s";
				}
				hideIn = 1.5f;
			}
		}
		else
		{
			stoppieTime = 0f;
			hideIn -= Time.deltaTime;
			if (hideIn <= 0f)
			{
				Show(false);
			}
		}
	}

	private void Show(bool show)
	{
		if (timeLabel != null)
		{
			timeLabel.enabled = show;
		}
	}
}
