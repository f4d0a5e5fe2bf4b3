/*
 * Create or edit dialog for a track's name, lap count and length. CreateTrack and EditTrack fill
 * the same fields and store the callbacks. Done builds a TrackSettings from the input text; Cancel
 * only closes the dialog.
 */
using System;
using UnityEngine;

public class TrackEditorTrackSize : Popup
{
	public const string defaultTrackName = "new track";

	public class TrackSettings
	{
		public string name;
		public int laps;
		public int length;
	}

	public Action<TrackSettings> onClickDone;
	public Action onClickCancel;

	public UILabel title;
	public UIInput nameInput;
	public UIInput lapsInput;
	public UIInput lengthInput;

	public void CreateTrack(Action<TrackSettings> onClickDone, Action onClickCancel)
	{
		this.onClickDone = onClickDone;
		this.onClickCancel = onClickCancel;

		title.text = "Create Track";
		// Defaults for a new track are one lap and length 1000.
		nameInput.value = defaultTrackName;
		lapsInput.value = "1";
		lengthInput.value = "1000";
	}

	public void EditTrack(string name, int laps, int length, Action<TrackSettings> onClickDone, Action onClickCancel)
	{
		this.onClickDone = onClickDone;
		this.onClickCancel = onClickCancel;

		title.text = "Edit Track";
		nameInput.value = name;
		lapsInput.value = laps.ToString();
		lengthInput.value = length.ToString();
	}
	
	void OnClickDone()
	{
		// The dialog closes before the inputs are read, so it stays closed even if reading them
		// fails.
		DoBack();

		if (onClickDone != null)
		{
			// Any exception from converting the fields or from the callback is logged instead of
			// thrown.
			try
			{
				var settings = new TrackSettings();
				settings.name = nameInput.value;
				settings.laps = lapsInput.value.ToInt();
				settings.length = lengthInput.value.ToInt();

				onClickDone(settings);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}
	}

	void OnClickCancel()
	{
		DoBack();

		if (onClickCancel != null)
		{
			onClickCancel();
		}
	}
}
