using UnityEngine;

/// <summary>
/// The banner before a race against several riders: the player's name and the opponents' names,
/// shown until the race starts.
/// </summary>
public class MultiVsStrip : MonoBehaviour
{
	[SerializeField] private UILabel playerLabel;
	[SerializeField] private UILabel opponentsLabel;

	public void Init(Profile me, OpponentDetails[] opponents)
	{
		if (playerLabel != null)
		{
			playerLabel.text = me != null ? me.name : string.Empty;
		}
		if (opponentsLabel != null)
		{
			string[] names = new string[opponents.Length];
			for (int i = 0; i < names.Length; i++)
			{
				names[i] = opponents[i].name;
			}
			opponentsLabel.text = string.Join("\n", names);
		}
	}

	public void RaceStarted()
	{
		gameObject.SetActive(false);
	}
}
