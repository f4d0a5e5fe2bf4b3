/*
 * A track list row: shows the track name, passes its index as the button's first argument, and
 * toggles a highlight.
 */
using UnityEngine;

public class TrackEditorFileSelectEntry : MonoBehaviour
{
	public UILabel name;
	public UISprite highlight;
	public PopupButton button;
	private TrackEditorFileSelect.Track track;

	public void Init(TrackEditorFileSelect.Track track, int index)
	{
		this.track = track;

		name.text = track.name;
        button.SetArgument(0, index.ToString());
    }

	public void SetHighlighted(bool isHighlighted)
	{
		highlight.enabled = isHighlighted;
	}
}
