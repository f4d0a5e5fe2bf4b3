/*
 * Downloads a list of tracks one at a time while filling a progress bar, then closes and calls
 * onSuccess once every track is done. When no download is running and the retry delay has passed,
 * Update starts the next one; it also polls the TrackDownloader and recomputes progress. A failure
 * waits one second and retries the same track, and the tenth failure closes the popup with an
 * error alert.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class DownloadTrackPopup : Popup
{
	public Action onClickCancel;

	public Action onSuccess;

	[SerializeField]
	private Progressbar progressbar;

	private TrackDescriptor[] trackDescriptors;

	private int downloadIndex;

	private bool downloading;

	private float waitTime;

	private TrackDownloader downloader = new TrackDownloader();

	private List<TrackDescriptor> finishedTracks = new List<TrackDescriptor>();

	private const int errorsUntilPopup = 10;

	private int errors;

	public static DownloadTrackPopup Show(TrackDescriptor[] trackDescriptors, Action onSuccess = null, Action onClickCancel = null)
	{
		DownloadTrackPopup downloadTrackPopup = MonoSingleton<PopupSystem>.instance.CreatePopup<DownloadTrackPopup>("DownloadTrackPopup");
		downloadTrackPopup.onClickCancel = onClickCancel;
		downloadTrackPopup.onSuccess = onSuccess;
		downloadTrackPopup.trackDescriptors = trackDescriptors;
		MonoSingleton<PopupSystem>.instance.Push(new Popup[]
		{
			downloadTrackPopup
		});
		return downloadTrackPopup;
	}

	private void OnClickCancel()
	{
		this.DoBack();
		// A null downloader makes Update return at once, so no further downloads start.
		this.downloader = null;
		if (this.onClickCancel != null)
		{
			this.onClickCancel();
		}
	}

	protected override void Update()
	{
		if (this.downloader == null)
		{
			return;
		}
		// waitTime starts at 0, so the first frame only pushes it below zero and the first
		// download begins on the next frame.
		if (!this.downloading && this.downloadIndex < this.trackDescriptors.Length && this.waitTime < 0f)
		{
			this.downloading = true;
			this.downloader.DownloadTrack(this.trackDescriptors[this.downloadIndex], delegate
			{
				this.finishedTracks.Add(this.trackDescriptors[this.downloadIndex]);
				this.downloadIndex++;
				this.downloading = false;
				if (this.downloadIndex >= this.trackDescriptors.Length)
				{
					this.DoBack();
					if (this.onSuccess != null)
					{
						this.onSuccess();
					}
				}
			}, delegate(string msg)
			{
				Debug.LogError(msg);
				this.downloading = false;
				this.waitTime = 1f;
				// Errors add up across all tracks and are not reset by a success.
				this.errors++;
				if (this.errors >= 10)
				{
					this.DoBack();
					Alert.ShowError(Language.GetTranslatedText("DOWNLOADTRACKSPOPUP_UNABLETODOWNLOAD"), msg, Alert.Type.Ok);
				}
			});
		}
		else
		{
			this.waitTime -= Time.deltaTime;
		}
		this.downloader.Poll();
		// Finished tracks plus the running download's share: with 4 tracks, 1 done and the current
		// one half loaded, 1/4 + 0.5/4 = 0.375.
		this.progressbar.value = (float)this.finishedTracks.Count / (float)this.trackDescriptors.Length + this.downloader.progress / (float)this.trackDescriptors.Length;
	}
}
