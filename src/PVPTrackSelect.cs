using System;
using Drasania.Net;
using UnityEngine;

/// <summary>
/// Offers the tracks of a new round, one row each (cloned from the row template), marking the
/// ones the player has never raced and the player's favourites. Picking one hands it on as a
/// ChallengeTrack; closing runs onClose (or just pops).
/// </summary>
public class PVPTrackSelect : Popup
{
	[SerializeField]
	private UILabel titleLabel;

	[SerializeField]
	private UILabel trackTemplate;

	[SerializeField]
	private UIGrid grid;

	public Action<ChallengeTrack> onSelectedTrack;
	public Action onClose;

	private Level[] levels = new Level[0];

	private void Awake()
	{
		trackTemplate.gameObject.SetActive(false);
	}

	public void Init(Level[] levels, bool isNewChallenge)
	{
		this.levels = levels;
		titleLabel.text = Language.GetTranslatedText(isNewChallenge ? "PVPTRACKSELECT_NEWCHALLENGE" : "PVPTRACKSELECT_NEXTROUND");
		ChallengeController controller = MonoSingleton<ChallengeController>.instance;
		for (int i = 0; i < levels.Length; i++)
		{
			GameObject row = (GameObject)Instantiate(trackTemplate.gameObject);
			row.SetActive(true);
			GameObjectTools.AddChild(grid.transform, row.transform);
			string text = levels[i].name;
			if (!controller.IsLevelSeen(levels[i]))
			{
				text += " " + Language.GetTranslatedText("PVPTRACKSELECT_NEW");
			}
			if (controller.IsLevelFavourite(levels[i]))
			{
				text += " " + Language.GetTranslatedText("PVPTRACKSELECT_FAVOURITE");
			}
			row.GetComponent<UILabel>().text = text;
			AddButton(row, "Track", i.ToString());
		}
		grid.Reposition();
	}

	private void OnClickTrack(MenuButton.ClickEvent e)
	{
		int index;
		if (onSelectedTrack != null && e.arguments.Count > 0 && int.TryParse(e.arguments[0], out index) && index >= 0 && index < levels.Length)
		{
			Level level = levels[index];
			onSelectedTrack(new ChallengeTrack(level.id, level.name, ChallengeTrack.GetEnvironment(level), level.laps));
		}
	}

	protected override void OnClickBack()
	{
		DoBack();
	}

	protected override void DoBack()
	{
		if (onClose != null)
		{
			onClose();
		}
		else
		{
			base.DoBack();
		}
	}
}
