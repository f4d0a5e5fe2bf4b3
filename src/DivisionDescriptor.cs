/*
 * Builds one career division by unpacking its JSON entry from a zip archive and turning the
 * ordered track list into TrackDescriptor objects, then restores per-track progress from a save
 * file that is raw JSON or encrypted depending on a debug setting. The constructor order matters:
 * LoadFromDictionary must fill tracks before LoadProgress, Merge or AsDictionary walk them. Unlock
 * state lives in m_unlocked, but the unlocked property layers beta, debug, bike and achievement
 * rules over it. As a Synchronizable, AsDictionary yields the saved and synced form and Merge
 * folds a remote copy in, reporting a conflict wherever local progress is ahead.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class DivisionDescriptor : Synchronizable
{
	public string filename;

	public string name;
	
	public List<TrackDescriptor> tracks;

	public string nextDivFilename;

	public int divisionNumber;

	public string achievementId;

    public int unlockWithBike;

	private bool m_unlocked = false;
	
	private string identifierName;
	
	protected DivisionDescriptor()
	{
	}
	
	public DivisionDescriptor( string filename, int divisionNumber )
	{
		this.filename = filename;
		this.divisionNumber = divisionNumber;

		string contentPath = System.IO.Path.Combine( Paths.AppContentDataPath, "Divisions" );

		string divFilename = filename+".json";
		string divisionsPath = System.IO.Path.Combine( contentPath, "divisions.msm2" );

		MutableDictionary leaderboardDict = null;
		
		using( var ms = new System.IO.MemoryStream() )
		{
			// If the archive is absent or extraction fails, the stream stays empty and the check
			// below throws, so the constructor aborts instead of building a division without
			// tracks.
			if( System.IO.File.Exists( divisionsPath ) )
			{
				using( var zipFileStream = System.IO.File.OpenRead( divisionsPath ) )
				{
					if( !ZipUtil.UnpackFile( divFilename, zipFileStream, ms, false ) )
					{
						Debug.LogError( "Failed to extract: "+divFilename );
					}
				}
			}
			
			if( ms.Length == 0 )
			{
				throw new Exception( "Unable to load division" );
			}
			
			// Unpacking leaves the position after the written bytes, so the stream is rewound
			// before parsing.
			ms.Seek( 0, System.IO.SeekOrigin.Begin );
			leaderboardDict = new MutableDictionary( ms );
			
			LoadFromDictionary( leaderboardDict );
		}
		
		// A LoadProgress failure is reported rather than rethrown, and a forced synchronization is
		// requested so the progress can be rebuilt.
		Synchronizer.instance.AddSynchronizeable( this );
		
		try
		{
			LoadProgress();
		}
		catch( Exception e )
		{
			BugReportUtil.SendReport( "DivisionDescriptor", "Exception while loading division progress.", e, null );
			Synchronizer.instance.needsForcedSynchronization = true;
		}

		string topjamV2hotfix = Paths.Combine( Paths.DownloadedTracksPath, "topjam-2.2.0-hotfix" );

		// For "topjam" divisions, each track's downloaded remote content is deleted once; the
		// marker file written afterwards keeps this from running on later loads.
		if( filename.Contains( "topjam" ) )
		{
			if( !System.IO.File.Exists( topjamV2hotfix ) )
			{
				foreach( TrackDescriptor track in tracks )
				{
					if( System.IO.File.Exists( track.pathRemoteContent ) )
					{
						System.IO.File.Delete( track.pathRemoteContent );
					}
				}

				System.IO.File.WriteAllText( topjamV2hotfix, "fixed" );
			}
		}
	}
	
	public string divisionIcon
	{
		get {
			// Only division number 6 has an icon; every other division returns an empty string.
			switch (this.divisionNumber) {
			case 6:
				return "space helmet";
			default:
				return string.Empty;
			}
		}
	}

	/// <summary>
	/// Both track accessors throw if the division has no tracks.
	/// </summary>
	public TrackDescriptor firstTrack
	{
		get { return tracks[0]; }
	}

	public TrackDescriptor lastTrack
	{
		get { return tracks[tracks.Count-1]; }
	}

	public bool areAttemptsDirty
	{
		get;
		private set;
	}
	
	public DivisionDescriptor nextDivision
	{
		get {
			List<DivisionDescriptor> divs = Divisions.instance.divisions;
			
			// Relies on divisionNumber matching this division's index in
			// Divisions.instance.divisions. For example, number 2 with three divisions gives 3 <
			// 3, so the result is null.
			if (divisionNumber+1 < divs.Count) {
				return divs[divisionNumber+1];
			} else {
				return null;
			}
		}
	}
	
	/// <summary>
	/// Checks run in order: beta flag, debug flag, bike, achievement, stored flag. The bike path
	/// writes to disk the first time; because Unlock sets m_unlocked before Save calls
	/// AsDictionary, which reads this getter again, it does not recurse. An achievement-backed
	/// division ignores m_unlocked entirely.
	/// </summary>
	public bool unlocked {
		get {
			if (BetaUtil.unlockAllDivisions)
			{
				return true;
			}

			if (DebugSettings.instance.unlockAllTracks)
			{
				return true;
			}

            if (unlockWithBike >= 0 && PitsBikeItem.IsBikeUnlocked(unlockWithBike))
            {
                if (!m_unlocked)
                {
                    Unlock();
                    Save();
                }

                return true;
            }

            if (!string.IsNullOrEmpty(achievementId))
			{
				Achievements.Achievement achievement = AchievementSystem.instance.GetAchievement(achievementId);
				
				return achievement.unlocked;
			}

			return m_unlocked;
		}
	}
	
	/// <summary>
	/// Tracks are numbered by their position in "ordering", and every fourth one is a bonus track.
	/// For example, i = 3, 7, 11 give i%4 == 3.
	/// </summary>
	public void LoadFromDictionary( MutableDictionary dict )
	{
		name = (string) dict["name"];
		nextDivFilename = (string) dict["nextDivision"];
		achievementId = (string) dict["achievement"];
            
		tracks = new List<TrackDescriptor>();

		MutableDictionary tracksDict = (MutableDictionary) dict["tracks"];
		MutableDictionary.Array ordering = (MutableDictionary.Array) dict["ordering"];

		int i = 0;

		foreach( MutableDictionary.Wrapper_DoNotUseDirectly filenameWrapper in ordering )
		{
			string trackFilename = (string) filenameWrapper;

			TrackDescriptor newTrack = new TrackDescriptor(
				trackFilename,
				(MutableDictionary)tracksDict[trackFilename],
                i,
				this);
			
			if ((i%4)==3)
			{
				newTrack.bonusTrack = true;
			}
			
			tracks.Add( newTrack );

			i++;
		}
		
		if (dict.HasKey("unlockWithBike"))
		{
			unlockWithBike = dict["unlockWithBike"].intValue;
		}
		else
		{
			// -1 marks a division with no bike unlock, which the unlocked getter skips.
			unlockWithBike = -1;
		}
	}

	public void Unlock()
	{
		m_unlocked = true;

        // Opens the first one or three tracks, depending on the A/B test, and stops early if the
        // division has fewer tracks. Tracks already reporting unlocked keep their status.
        int numOpenedAtStart = (GameABTests.unlockCareerTracksOneByOne ? 1 : 3);

        for (int i = 0; i < numOpenedAtStart && i < tracks.Count; ++i)
        {
            TrackDescriptor track = tracks[i];
            if (!track.unlocked)
            {
                track.status = TrackDescriptor.Status.Unlocked;
            }
        }
	}

	/// <summary>
	/// The comparisons assume status values are ordered, so an aced track counts both as completed
	/// and as aced.
	/// </summary>
	public void CountCompletedTracks( out int numCompleted, out int numAced )
	{
		numCompleted = 0;
		numAced = 0;

		for( int i = 0; i < tracks.Count; i++ )
		{
			TrackDescriptor track = tracks[i];

			if( track.status >= TrackDescriptor.Status.Completed )
			{
				numCompleted++;
			}

			if( track.status >= TrackDescriptor.Status.Aced )
			{
				numAced++;
			}
		}
	}

	public void CountTrackStatus( out int numUnlocked, out int numCompleted, out int numAced )
	{
		numUnlocked = 0;
		numCompleted = 0;
		numAced = 0;

		for( int i = 0; i < tracks.Count; i++ )
		{
			TrackDescriptor track = tracks[i];

			if( track.status >= TrackDescriptor.Status.Unlocked )
			{
				numUnlocked++;
			}

			if( track.status >= TrackDescriptor.Status.Completed )
			{
				numCompleted++;
			}

			if( track.status >= TrackDescriptor.Status.Aced )
			{
				numAced++;
			}
		}
	}

	/// <summary>
	/// With no save file the tracks keep their defaults. Tracks missing from the save are skipped.
	/// </summary>
	public void LoadProgress()
	{
		DebugSettings debugSettings = DebugSettings.instance;
		
		string savePath = GetProgressSavePath();

		if( System.IO.File.Exists( savePath ) )
		{
			MutableDictionary progress;

			if (debugSettings.useRawUserFiles)
			{
				progress = new MutableDictionary( savePath, true );
			} else {
				progress = new MutableDictionary( ZipUtil.LoadJSONEncrypted( savePath, true ) );
			}
			
			if (debugSettings.unlockAllTracks)
			{
				m_unlocked = true;
			} else {
				m_unlocked = (bool) progress["unlocked"];
			}

			MutableDictionary tracksProgress = (MutableDictionary) progress["tracks"];

			for( int i = 0; i < tracks.Count; i++ )
			{
				TrackDescriptor track = tracks[i];

				MutableDictionary trackProgress = (MutableDictionary) tracksProgress[track.filename];
				
				if( null == trackProgress ) 
				{
					continue;
				}
				
				int status = (int) trackProgress["status"];
				

				track.status = (TrackDescriptor.Status) status;
				track.careerAttempts = (int) trackProgress["careerAttempts"];
				track.careerAttemptsAce = (int) trackProgress["careerAttemptsAce"];
			}
		}
		
		// Applied after the file is read, so the debug setting overrides saved state even when no
		// file exists.
		if ( debugSettings.unlockAllTracks ) 
		{
			m_unlocked = true;
			
			for( int i = 0; i < tracks.Count; i++ )
			{
				TrackDescriptor track = tracks[i];
				
				if ( !track.unlocked ) 
				{
					track.status = TrackDescriptor.Status.Unlocked;
				}
			}
		}
	}

	/// <summary>
	/// The extension depends on the raw-files setting, so switching it means a save in the other
	/// format is not found.
	/// </summary>
	public string GetProgressSavePath()
	{
		if (DebugSettings.instance.useRawUserFiles)
		{
			return GetSaveDirectoryPath() + "/" + filename + "_progress.json";
		} else {
			return GetSaveDirectoryPath() + "/" + filename + "_progress.msm2";
		}
	}

	public static string GetSaveDirectoryPath()
	{
		return System.IO.Path.Combine( Paths.DocumentsPath, "Progress" );
	}
	
	/// <summary>
	/// Cached on first read, so a later change to filename does not change the identifier.
	/// </summary>
	public string identifier
	{
		get {
			if( identifierName == null ) 
			{
				identifierName = "division_"+filename;
			}
			
			return identifierName;
		}
	}

	/// <summary>
	/// Exceptions are logged and swallowed. areAttemptsDirty is cleared only after a successful
	/// write, so it stays set when saving fails.
	/// </summary>
	public void Save()
	{
		try
		{
			string path = GetSaveDirectoryPath();
			System.IO.Directory.CreateDirectory( path );
			
			string savePath = GetProgressSavePath();

			if (DebugSettings.instance.useRawUserFiles)
			{
				new MutableDictionary(AsDictionary()).SaveToFile( savePath );
			} else {
				ZipUtil.SaveJSONEncrypted( AsDictionary(), savePath );
			}
			areAttemptsDirty = false;
		}
		catch( Exception e )
		{
			Debug.LogException( e );
		}
	}
	
	/// <summary>
	/// Returns false for every division.
	/// </summary>
	public bool isPublic 
	{
		get { return false; }
	}
	
	/// <summary>
	/// Synced data reaches this object only through Merge.
	/// </summary>
	public void FromDictionary( Dictionary<string, object> dict )
	{
		//Do Nothing
	}
	
	/// <summary>
	/// Each field takes the larger of the local and remote values, and a conflict is flagged when
	/// local is ahead while the local value is kept. For example, local status Completed with
	/// remote Aced adopts Aced, and local careerAttempts 5 with remote 3 keeps 5 and flags a
	/// conflict. The unlocked check uses the property, so its overrides count.
	/// </summary>
	public bool Merge( Dictionary<string, object> dictionayToMerge )
	{
		MutableDictionary remote = new MutableDictionary( dictionayToMerge );

		bool hasConflict = false;
		
		bool remoteUnlocked = (bool) remote["unlocked"];
		
		if (!unlocked && remoteUnlocked)
		{
			m_unlocked = true;
		} else if (unlocked && !remoteUnlocked)
		{
			//if one is unlocked and the other is locked, it can't be solved automatically
			hasConflict = true;
		}
		
		MutableDictionary tracksProgress = (MutableDictionary) remote["tracks"];
		
		for (int i = 0; i < tracks.Count; ++i)
		{
			TrackDescriptor local = tracks[i];
			
			MutableDictionary remoteValues = (MutableDictionary) tracksProgress[local.filename];

			if (null == remoteValues) 
			{
				//not in this division.
				continue;
			}
			
			int localStatus = (int) local.status;
			int remoteStatus = (int) remoteValues["status"];
			int remoteCareerAttempts = (int) remoteValues["careerAttempts"];
			int remoteCareerAttemptsAce = (int) remoteValues["careerAttemptsAce"];
			
			if (localStatus < remoteStatus)
			{
				local.status = (TrackDescriptor.Status) remoteStatus;
			} else if (localStatus > remoteStatus)
			{
				hasConflict = true;
			}
			
			if (local.careerAttempts <= remoteCareerAttempts)
			{
				local.careerAttempts = remoteCareerAttempts;
			} else {
				hasConflict = true;
			}
			
			if (local.careerAttemptsAce <= remoteCareerAttemptsAce)
			{
				local.careerAttemptsAce = remoteCareerAttemptsAce;
			} else {
				hasConflict = true;
			}
		}
		
		return hasConflict;
	}
	
	/// <summary>
	/// Writes the computed unlocked property, so a beta, debug, bike or achievement unlock is
	/// persisted as unlocked. Returns the underlying hashtable of the built dictionary.
	/// </summary>
	public Dictionary<string, object> AsDictionary()
	{
		MutableDictionary progress = new MutableDictionary();
		
		progress["unlocked"] = unlocked;
		
		MutableDictionary tracksProgress = new MutableDictionary();
		
		for (int i = 0; i < tracks.Count; ++i)
		{
			TrackDescriptor track = tracks[i];
			
			MutableDictionary trackProgress = new MutableDictionary();
			
			trackProgress["status"] = (int) track.status;
			trackProgress["careerAttempts"] = track.careerAttempts;
			trackProgress["careerAttemptsAce"] = track.careerAttemptsAce;
			
			tracksProgress[track.filename] = trackProgress;
		}
		
		progress["tracks"] = tracksProgress;
		
		return progress.hashtable;
	}

	public void Wipe()
	{
		// Errors are ignored, and the progress held in memory is left unchanged.
		try { System.IO.File.Delete( GetProgressSavePath() ); } catch {}
	}

	/// <summary>
	/// Cleared only by a successful Save.
	/// </summary>
	public void SetAttemptsDirty()
	{
		areAttemptsDirty = true;
	}
}
