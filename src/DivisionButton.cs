using UnityEngine;

/// <summary>
/// One division in the division select menu: its name, how many of its tracks are completed and
/// aced, and a lock while the division is locked. DivisionSelect positions it through offset and
/// wires its button.
/// </summary>
public class DivisionButton : MonoBehaviour
{
	public MenuButton button;
	public Transform offset;
	public UILabel nameLabel;
	public UILabel completedLabel;
	public UILabel acedLabel;
	public GameObject lockedRoot;
	public UISprite icon;

	public void UpdateStatus(DivisionDescriptor division, int completedTracks, int acedTracks)
	{
		bool unlocked = division.unlocked;
		nameLabel.text = Language.GetTranslatedText(division.name);
		completedLabel.text = completedTracks + "/" + division.tracks.Count;
		acedLabel.text = acedTracks + "/" + division.tracks.Count;
		lockedRoot.SetActive(!unlocked);
		completedLabel.gameObject.SetActive(unlocked);
		acedLabel.gameObject.SetActive(unlocked);
		icon.spriteName = division.divisionIcon;
		icon.gameObject.SetActive(!string.IsNullOrEmpty(division.divisionIcon));
	}
}
