/*
 * Finds a division's tracks that lack track data, listing each filename once. If there are any, it
 * removes any existing background downloader and shows a download popup for them. With nothing
 * missing it calls onSuccess at once. Poll forwards to the held downloader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drasania.Net;

public class TrackChecker : Pollable {
	TrackDownloader downloader = new TrackDownloader();

	public void CheckDivision(DivisionDescriptor division, Action onSuccess,
		Action<string> onFailed, Action onCancel
	) {
		DownloadIfNeeded(GetTracksWithMissingData(division), onSuccess, onCancel);
	}

	static List<TrackDescriptor> GetTracksWithMissingData(DivisionDescriptor division, List<TrackDescriptor> list = null) {
		list = list ?? new List<TrackDescriptor>();
		foreach (var track in division.tracks) {
			if (list.Any(t => t.filename == track.filename)) {
				continue;
			} else if (!track.hasTrackData) {
				list.Add(track);
			}
		}
		return list;
	}

	static void DownloadIfNeeded(List<TrackDescriptor> list, Action onSuccess, Action onCancel) {
		if (list != null && list.Count > 0) {
			NinjaTrackDownloader.FindAndDestroy();
			DownloadTrackPopup.Show(list.ToArray(), onSuccess, onCancel);
		} else if (onSuccess != null) {
			onSuccess();
		}
	}

	public void Poll() {
		if (downloader != null) {
			downloader.Poll();
		}
	}
}
