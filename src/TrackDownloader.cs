/*
 * Downloads track data by two routes chosen from the descriptor: jam tracks fetch level bytes
 * through a TurboNet client and save them to the level's track path, while career tracks start a
 * WWW request for a zip that is checked and written out later. Poll must be called every update
 * tick, since it pumps the client and is the only place a career download is finished. The class
 * keeps one client, one request and one set of career callbacks in fields, so starting another
 * career download replaces the pending one.
 */
using System;
using System.IO;
using Drasania.Net;
using UnityEngine;

public class TrackDownloader : Pollable
{
  static readonly string urlBase = HTTPRequestHandler.serverUrl + "files";
  static readonly string urlTracks = urlBase + "/dlc/tracks/";
  Client client;
  WWW wwwTrack;
  Action onSuccess;
  Action<string> onFailure;
  TrackDescriptor trackDesc;

  /// <summary>
  /// Gets current download percentage between 0 and 1
  /// </summary>
  public float progress;

  public void DownloadTrack(TrackDescriptor trackDesc, Action onSuccess, Action<string> onFailure)
  {
    if(trackDesc.isJamTrack)
    {
      DownloadJamTrack(trackDesc, onSuccess, onFailure);
    }
    else
    {
      DownloadCareerTrack(trackDesc, onSuccess, onFailure);
    }
  }

  void DownloadJamTrack(TrackDescriptor trackDesc, Action onSuccess, Action<string> onFailure) {
    DownloadTurboNetTrack(
      trackDesc.jamLevel.id,
      delegate(byte[] bytes) {
        // Save to disk
        try {
          // A failed write is logged and reported, and the early return keeps onSuccess from also
          // firing.
          using (FileStream fs = AtomicFileWriter.Open(trackDesc.jamLevel.trackPath)) {
            BinaryWriter bw = new BinaryWriter(fs);
            bw.Write(bytes);
            bw.Flush();
            bw.Close();
          }
        } catch (Exception e) {
          Debug.LogError(e);
          if (onFailure != null) {
            onFailure(e.ToString());
          }
          return;
        }
        if(onSuccess != null)
        {
          onSuccess.Invoke();
        }
      },
      onFailure
    );
  }

  public void DownloadTurboNetTrack(string levelId, Action<byte[]> onSuccess, Action<string> onFailure) {
    // The client is created lazily and reused until a download finishes; both callbacks clear it
    // so the next call gets a fresh client.
    if (client == null) {
      client = MonoSingleton<TurboNet>.instance.InstantiateClient();
    }

    client.DownloadLevel(
      levelId,
      delegate(byte[] bytes) {
        client = null;
        Debug.Log("Downloaded track=" + levelId);
        if (onSuccess != null) {
          onSuccess(bytes);
        }
      },
      delegate(string wwwError) {
        client = null;
        if(onFailure != null)
        {
          onFailure(wwwError);
        }
      }
    );
  }

  void DownloadCareerTrack(TrackDescriptor trackDesc, Action onSuccess, Action<string> onFailure)
  {
    this.onSuccess = onSuccess;
    this.onFailure = onFailure;
    this.trackDesc = trackDesc;

    string url;
    if (trackDesc.division.filename == "topjam") {
      // Download hotfix tracks instead, since
      // topjam does not exist in the base game
      // assets.
      url = urlTracks + trackDesc.filename + "-hotfix.zip";
    } else {
      // A track file "river" is requested as urlTracks followed by "river.zip".
      url = urlTracks + trackDesc.filename + ".zip";
    }

    wwwTrack = new WWW(url);
  }

  /// <summary>
  /// Invoke this on your update tick to pump the downloader
  /// </summary>
  public void Poll() {
    if (client != null) {
      client.Poll();
    }

    if(wwwTrack == null) {
      return;
    }

    progress = wwwTrack.progress;

    // The error is checked before completion and clears the request, so later polls return early
    // without calling either callback again.
    if (!string.IsNullOrEmpty(wwwTrack.error)) {
      if (onFailure != null) {
        onFailure(wwwTrack.error);
      }

      wwwTrack = null;
      return;
    }

    if(wwwTrack.isDone)
    {
      using(MemoryStream trackZipStream = new MemoryStream(wwwTrack.bytes)) {
        // The archive is verified before anything is deleted, so a bad download leaves the
        // existing downloaded file in place.
        if(!VerifyZip(trackZipStream)) {
          if(onFailure != null) {
            onFailure("Verification failed");
          }
          wwwTrack = null;
          return;
        }
      }

      // The file needs to be deleted first ...
      if(File.Exists(trackDesc.pathRemoteContent))
      {
        File.Delete(trackDesc.pathRemoteContent);
      }

      // then we can writeout the new file
      try
      {
        File.WriteAllBytes(trackDesc.pathRemoteContent, wwwTrack.bytes);
      }
      catch(Exception e)
      {
        BugReportUtil.SendToUnityPerf("Downloading tracks failed: " + e.Message, e.StackTrace);
        if(onFailure != null) 
        {
          onFailure(e.Message);
        }
        wwwTrack = null;
        return;
      }

      // From now on dataPath for this descriptor resolves to the downloaded zip.
      trackDesc.isDownloadableTrack = true;
      wwwTrack = null;

      progress = 0;
      if(onSuccess != null)
      {
        onSuccess();
      }
    }
  }

  /// <summary>
  /// Reports success if the archive holds an entry named after the track file with either
  /// extension, trying each in turn; the stream is rewound before each attempt because the previous
  /// unpack moved its position. It reads the trackDesc field, so DownloadCareerTrack must have set
  /// it.
  /// </summary>
  bool VerifyZip(MemoryStream stream) {
    string[] formats = {".trk", ".itrack"};
    bool valid = false;
    foreach (string format in formats) {
      stream.Seek(0, SeekOrigin.Begin);
      string zipPath = trackDesc.filename + format;

      using(MemoryStream trackStream = new MemoryStream((int)stream.Length)) {
        valid |= ZipUtil.UnpackFile(zipPath, stream, trackStream, false);
      }
    }

    return valid;
  }
}
