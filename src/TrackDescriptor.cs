/*
 * Describes one race track, built by one of several constructors: career tracks come from a
 * dictionary and belong to a division, while jam and network-loaded tracks have no division, which
 * is exactly what isJamTrack tests. Career file paths resolve to a downloaded zip or a bundled one
 * depending on isDownloadableTrack, which the career constructor sets and the downloader later
 * switches on. Status values are ordered, so the unlock properties compare ranks rather than
 * testing equality.
 */
using System;
using System.IO;
using static Drasania.Net.JamRound;
using UnityEngine;


	public class TrackDescriptor
	{
    public bool allowRockets = true;
		public string filename;
		public string environment;
		public string name;
    public int trackNumber;
    public byte version;
		public int laps;
		public bool bonusTrack;

    public string levelId;
    public Stream stream;

    public int careerAttempts;
    public int careerAttemptsAce;

    public bool isStreamCompressed = false;
    /// <summary>
    /// Members are declared in ascending rank; the unlocked, completed and aced properties depend
    /// on this order.
    /// </summary>
    public enum Status
    {
      Locked,
      Unlocked,
      Completed,
      Aced
    }
    public Status status;

    // Jam specific
    public BoardId boardId;
    public Level jamLevel;

		public TrackDescriptor ()
		{
		}

		// Copy constructor
		public TrackDescriptor (TrackDescriptor original)
		{
			filename = original.filename;
			environment = original.environment;
			name = original.name;
			trackNumber = original.trackNumber;
			version = original.version;
			laps = original.laps;
			bonusTrack = original.bonusTrack;
			allowRockets = original.allowRockets;
			status = original.status;
      boardId = original.boardId;
      isDownloadableTrack = original.isDownloadableTrack;
      division = original.division;
		}

    /// <summary>
    /// Creates a career track descriptor belonging to a division
    /// </summary>
    public TrackDescriptor(string filename, MutableDictionary trackDesc, int trackNumber, DivisionDescriptor division)
    {
      this.trackNumber = trackNumber;
      this.division = division;
			this.filename = filename;
      environment = trackDesc["environment"].WithDefault("mountain");
      version = (byte)trackDesc["version"];
      // The default board id joins filename and version, so a file "river" at version 3 gives
      // "river-3".
      boardId = new BoardId(trackDesc["boardId"].WithDefault(filename + "-" + version));
      name = (string)trackDesc["name"];
      laps = trackDesc["laps"].WithDefault(0);

      // A track counts as downloadable when a downloaded zip already exists or the bundled zip is
      // missing, so a present download wins over the bundled copy.
      isDownloadableTrack = File.Exists(pathRemoteContent) || !File.Exists(pathLocalContent);
		}

		/// <summary>
		/// Jam Track Descriptor Constructor
		/// </summary>
		public TrackDescriptor (Level level, string filename, int laps, string name, BoardId boardId, string environment)
		{
			this.filename = filename;
			this.environment = environment;
			version = 0;
			// The track number comes from the level index, or 0 when level is null; no division is
			// set, so the result is a jam track.
			trackNumber = level == null ? 0 : level.index;
			this.boardId = boardId;
			this.name = name;
      this.laps = laps;
			jamLevel = level;
		}

		// Load from turbonet
		public TrackDescriptor(string levelId, Stream stream, string name, string environment, int laps, BoardId boardId) {
      this.levelId = levelId;
      this.stream = stream;
      this.environment = environment;
      this.name = name;
      this.laps = laps;
      this.boardId = boardId;
      this.isStreamCompressed = true;
    }

    public TrackDescriptor(Stream stream, string name, string environment, int laps) {
      this.stream = stream;
      this.environment = environment;
      this.name = name;
      this.laps = laps;
      this.isStreamCompressed = isStreamCompressed;
    }

    /// <summary>
    /// Because of the ordered enum, a Completed track is also unlocked, and an Aced one is
    /// unlocked, completed and aced.
    /// </summary>
    public bool unlocked { get { return status >= Status.Unlocked; } }
    public bool completed { get { return status >= Status.Completed; } }
    public bool aced { get { return status >= Status.Aced; } }

    public DivisionDescriptor division {get; private set;}

    public bool isJamTrack {
      get {
        return division == null;
      }
    }

    public bool hasTrackData
    {
      get {
        // Jam tracks treat filename itself as the file path, while career tracks check the zip
        // chosen by dataPath.
        return isJamTrack ? File.Exists(filename) : File.Exists(dataPath);
      }
    }

    public bool isDownloadableTrack {get; set;}

    public string pathLocalContent {
      get {
        return Paths.Combine(new string[] {Paths.AppContentDataPath,
          "Tracks", filename + ".zip"});
      }
    }

    public string pathRemoteContent {
      get {
        return Paths.Combine(new string[] {Paths.DownloadedTracksPath, filename + ".zip"});
      }
    }

    public string dataPath {
      get {
        return isDownloadableTrack ? pathRemoteContent : pathLocalContent;
      }
    }

    /// <summary>
    /// Scans the division's track list from the index after trackNumber and returns the first
    /// unlocked entry, or null when none follows; it needs a career track, since division is null
    /// otherwise, and treats trackNumber as the index in that list.
    /// </summary>
    public TrackDescriptor GetNextUnlockedTrackInDivision() {
      int currentTrackNumber = trackNumber;
      for (int i = currentTrackNumber + 1; i < division.tracks.Count; i++) {
        if (division.tracks[i].unlocked) {
          return division.tracks[i];
        }
      }
      return null;
    }

    public string ToTrackNumberName()
    {
      // Jam track numbers are zero-based, so trackNumber 0 gives "track1".
      return isJamTrack
          ? "track" + (trackNumber + 1)
          : filename;
    }

    public static TrackDescriptor GetRandomFactoryInstalledTrackDescriptor(int? seed = null) {
      int useThisSeed;
      if (seed.HasValue) {
        useThisSeed = seed.Value;
      } else {
        System.Random rnd = new System.Random();
        useThisSeed = rnd.Next();
      }

      // Folds the seed into 36 slots across three divisions of twelve tracks; seed 50 gives slot
      // 14, which is division 1, track 2.
      int trackIndex = Mathf.Abs(useThisSeed) % 36;
      int divisionIndex = trackIndex / 12;
      int trackIndexInDivision = trackIndex % 12;

      // This changes a copy, not the shared instance held by Divisions.
      TrackDescriptor td = new TrackDescriptor(Divisions.instance.divisions[divisionIndex].tracks[trackIndexInDivision]);
      td.allowRockets = false; // tracks picked at random without a career profile should not have rockets
      return td;
    }
	}
