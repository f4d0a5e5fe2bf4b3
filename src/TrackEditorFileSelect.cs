/*
 * File picker for track files in one folder. Init lists the files, wires a recycling scroll list
 * that fills visible rows on demand, and selects index 0. Done and Back both close the popup and
 * then report the selected track or the cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class TrackEditorFileSelect : Popup
{
	public class Track
	{
		public string name;
		public string path;
	}

	public InfiniteScroll infiniteScroll;
	public Action<Track> onClickDone;
	public Action onClickCancel;

	Track selectedTrack;
	List<Track> tracks = new List<Track>();
	List<TrackEditorFileSelectEntry> items = new List<TrackEditorFileSelectEntry>();

	public void Init(string path, Action<Track> onClickDone, Action onClickCancel)
	{
		this.onClickDone = onClickDone;
		this.onClickCancel = onClickCancel;

		// Only files ending in .trk directly inside path are listed; subfolders are not searched.
		var files = Directory.GetFiles(path, "*.trk");
		foreach (var filepath in files)
		{
			var track = new Track();
			track.path = filepath;
			track.name = Path.GetFileNameWithoutExtension(filepath);
			tracks.Add(track);
		}

		items.Clear();
		infiniteScroll.Clear();
		infiniteScroll.totalNumberOfItems = tracks.Count;
		// Fills up to numberOfItems recycled rows starting at track offset. It returns how many
		// rows were filled, which is fewer near the end of the list.
		infiniteScroll.populateItems = (offset, numberOfItems, itemList) => {
			var k = 0;
			for (int i = offset; k < numberOfItems && i < tracks.Count; ++k, ++i)
			{
				itemList[k].SetActive(true);
				var track = tracks[i];
				var item = itemList[k].GetComponentInChildren<TrackEditorFileSelectEntry>();
				item.Init(track, i);
				// A recycled row may still be recorded at its old index; that slot is nulled so
				// items maps each index only to the row currently showing it.
				var previous = items.IndexOf(item);
				if (previous >= 0)
				{
					items[previous] = null;
				}
				// Grows items with nulls until index i exists. Rows that are off screen stay null.
				while (items.Count <= i)
				{
					items.Add(null);
				}
				items[i] = item;
				// Highlighting is reapplied because a recycled row may still show another track's
				// highlight.
				item.SetHighlighted(track == selectedTrack);
			}

			return k;
		};
		infiniteScroll.Init();

		// If no row has been filled, index 0 is not below items.Count, so nothing is selected and
		// selectedTrack stays null.
		SelectItem(0);
	}

	void Start()
	{
		infiniteScroll.JumpToTop();
	}

	void OnClickDone()
	{
		// Closes first, then hands the selection to the callback.
		DoBack();

		if (onClickDone != null)
		{
			onClickDone(selectedTrack);
		}
	}

	protected override void OnClickBack()
	{
		DoBack();

		if (onClickCancel != null)
		{
			onClickCancel();
		}
	}

	public void OnClickSelectEntry(MenuButton.ClickEvent e)
	{
		// The first click argument is parsed as a track index.
		var index = e.arguments[0].ToInt();
		SelectItem(index);
	}

	public void SelectItem(int index)
	{
		// An index beyond the filled rows is ignored and leaves the previous selection in place.
		if (index >= items.Count)
		{
			return;
		}

		for (int i = 0; i < items.Count; ++i)
		{
			if (items[i] != null)
			{
				items[i].SetHighlighted(i == index);
			}
		}

		selectedTrack = tracks[index];
	}
}
