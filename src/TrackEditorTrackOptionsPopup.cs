/*
 * Options popup for the track being edited: laps, bike class and environment. Sliders map their
 * 0–1 value onto whole numbers, labels follow them, and the values are written back only on
 * accept.
 */
using System.Collections.Generic;
using UnityEngine;

public class TrackEditorTrackOptionsPopup : Popup
{
	const int maxLaps = 5;
	const int minLaps = 1;

	public UISlider lapsSlider;
	public UILabel lapsLabel;

	public UISlider bikeSlider;
	public UILabel bikeLabel;

	public UIButton envButton;
	public DropDownList envDropDownList;

	TrackEditor editor;

	int laps
	{
		get
		{
			// Maps the slider onto 1 to 5 laps. For example, 0.6 gives 3.4, which rounds to 3.
			return Mathf.RoundToInt(Mathf.Lerp(minLaps, maxLaps, lapsSlider.value));
		}
	}

	int bike
	{
		get
		{
			// Maps the slider onto bike class 0 to 9. For example, 0.6 gives 5.4, which rounds to
			// 5.
			return Mathf.RoundToInt(Mathf.Lerp(0, 9, bikeSlider.value));
		}
	}

	public void Init(TrackEditor editor)
	{
		this.editor = editor;
		// InverseLerp clamps, so a stored lap count outside 1 to 5 puts the slider at the nearest
		// end.
		lapsSlider.value = Mathf.InverseLerp(minLaps, maxLaps, editor.trackSettings.laps);
		bikeSlider.value = Mathf.InverseLerp(0, 9, PublicProfile.GetMe().bikeClass);

		var values = new List<string>();
		values.Add("mountain");
		values.Add("stadium");
		values.Add("desert");
		// An environment not in the list makes IndexOf return -1.
		envDropDownList.Init(values, values.IndexOf(editor.trackSettings.environment));
	}

	public void OnClickEnvironmentDropDownButton()
	{
		envDropDownList.Toggle();
	}

	public void OnLapsChanged()
	{
		lapsLabel.text = "Number of laps: " + laps;
	}

	public void OnBikeChanged()
	{
		// The label counts bikes from 1, so class 5 is shown as "Bike: 6".
		bikeLabel.text = "Bike: " + (bike + 1);
	}

	void OnClickAccept()
	{
		editor.trackSettings.laps = laps;
		PublicProfile.GetMe().bikeClass = bike;
		editor.trackSettings.environment = envDropDownList.value;

		// Closes through the back handler after saving. Leaving any other way discards the slider
		// changes.
		OnClickBack();
	}

}
