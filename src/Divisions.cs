using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Singleton chain of divisions. Each one names the next through nextDivFilename, starting from
/// defaultDivisionName.
/// </summary>
public class Divisions
{
	public static readonly string defaultDivisionName = "novice";
	public static readonly int starmanDivisionNumber = 6; //starman value should always be last to make compatible with old saves

	public List<DivisionDescriptor> divisions;
	public DivisionDescriptor currentDivision;

	private int? m_totalNumberOfTracks;
    public int totalNumberOfTracks
    {
        get
        {
            int? count = m_totalNumberOfTracks;
            // Null only after loading threw, in which case the fallback of 48 is reported.
            return (count != null) ? (int)count : 48;
        }
    }

	private static Divisions m_instance;

	public static Divisions instance
	{
		get {
			// The first access builds and loads every division, which reads files from disk.
			if( null == m_instance )
			{
				m_instance = new Divisions();
                m_instance.LoadDivisions(defaultDivisionName);
            }
			return m_instance;
		}
	}
	
	//call this if you need the singleton to be created even though you don't reference it, just to avoid a bunch of "var temp = instance"
	public static void EnsureExistance()
	{
		if (m_instance == null)
		{
			m_instance = instance;
		}
	}

	public void LoadDivisions( string firstDivisionFilename  )
	{
		string filename = firstDivisionFilename;

		int divNumber = 0;

		divisions = new List<DivisionDescriptor>();

		try
		{
			// If any division throws, the chain stops. Divisions already added stay,
			// currentDivision is not set, the total becomes null, and track achievements are not
			// updated.
			m_totalNumberOfTracks = 0;

			while( !string.IsNullOrEmpty( filename ) )
			{
				DivisionDescriptor division = new DivisionDescriptor( filename, divNumber );
				
				// Unlock the first division and any division that is already unlocked
                if (divNumber == 0 || division.unlocked)
                {
                    // Unlock also reopens the starting tracks, so an unlocked division always has
                    // a playable first track.
                    division.Unlock();
                }

                divisions.Add( division );

                m_totalNumberOfTracks += division.tracks.Count;

				// An empty or null name ends the chain.
				filename = division.nextDivFilename;

				divNumber++;
			}

			if( divisions.Count > 0 )
			{
				currentDivision = divisions[0];
			}
		}
		catch( System.Exception e )
		{
			Debug.LogException( e );
			m_totalNumberOfTracks = null;
			return;
		}
		
		//hardcoding for now until we have a better option.
		GameAchievements.UpdateTrackAchievements();
	}

	public DivisionDescriptor GetDivisionByFilename( string name )
	{
		for( int i = 0; i < divisions.Count; i++ )
		{
			if (divisions[i].filename == name)
			{
				return divisions[i];
			}
		}

		return null;
	}

	public struct Unlocks
	{
		public bool unlockedAce;
		public bool unlockedBonusTrack;
		public bool unlockedDivision;
	}

	public Unlocks CheckDivisionUnlocked( TrackDescriptor track, bool wonCurrentTrack, bool acedCurrentTrack, bool isRacing, bool isRacingAce )
	{
		DivisionDescriptor div = currentDivision;
		
		return CheckDivisionUnlocked( track, wonCurrentTrack, acedCurrentTrack, isRacing, isRacingAce, div );
	}
	
	/// <summary>
	/// Records the race result on the track, then re-checks row unlocks, then the next division.
	/// The division's own save happens once at the end.
	/// </summary>
	public Unlocks CheckDivisionUnlocked( TrackDescriptor track, bool wonCurrentTrack, bool acedCurrentTrack, bool isRacing, bool isRacingAce, DivisionDescriptor div )
	{
		Analytics an = Analytics.instance;
		
		Unlocks unlocks = new Unlocks();
		unlocks.unlockedAce = false;
		unlocks.unlockedBonusTrack = false;
		unlocks.unlockedDivision = false;
		
		bool needToSave = false;
		
		// A null track skips result recording and only re-evaluates unlocks.
		if (null != track)
		{
			//mark track as completed if needed
			if (!track.completed)
			{
				if (wonCurrentTrack)
				{
					track.status = TrackDescriptor.Status.Completed;
					needToSave = true;
					
					// Analytics events are only sent while racing.
					if (isRacing)
					{
						string trackName = track.ToTrackNumberName();
						an.TrackOnlySwrve("gameplay.progress."+track.division.filename+"."+trackName+".normal.won", null);
					}
				} else {
					
					if (isRacing)
					{
						string trackName = track.ToTrackNumberName();
						an.TrackOnlySwrve("gameplay.progress."+track.division.filename+"."+trackName+".normal.lost", null);
						
					}
				}
			}
			
			//mark track as aced if needed
			if (!track.aced)
			{
				if (acedCurrentTrack)
				{
					// Can be set without a win, and Aced still counts as completed through the
					// status order.
					track.status = TrackDescriptor.Status.Aced;
					unlocks.unlockedAce = true;
					needToSave = true;
					
					if (isRacing)
					{
						string trackName = track.ToTrackNumberName();
						an.TrackOnlySwrve("gameplay.progress."+track.division.filename+"."+trackName+".ace.won", null);
					}
				} else {
					
					if (isRacing && isRacingAce)
					{
						string trackName = track.ToTrackNumberName();
						an.TrackOnlySwrve("gameplay.progress."+track.division.filename+"."+trackName+".ace.lost", null);
					}
				}
			}
		}
		
		//check to see if we need to unlock things and do it
		for (int r = 0; r < 3; ++r) //rows
		{
			// Row r covers indexes 4r to 4r+2, with its bonus track at 4r+3. Example: r = 1 covers
			// 4, 5, 6 with bonus 7. Tracks past index 11 are never checked.
			int firstTrackIdx = 4*r;
			int bonusIdx = firstTrackIdx+3;
			
			//if all aced, unlock bonus track
			bool rowCompleted = true;
			bool rowAced = true;
			
			for (int t = 0; t < 3; ++t)
			{
				int trackIdx = firstTrackIdx + t;
				
				if (trackIdx >= div.tracks.Count)
				{
					//shouldn't happen on row 1 or 2 (0 and 1), as long as all divisions have at least 9 tracks, but this check is cheap
					break;
				}

                // In this mode, completing track t unlocks t+1. Row completion then depends only
                // on the row's third track.
                if (GameABTests.unlockCareerTracksOneByOne)
                {
                    // unlock only next track
				    if (t < 2)
                    {
                        // unlock the next track on completing the current track
                        if (div.tracks[trackIdx].completed && !div.tracks[trackIdx + 1].unlocked)
                        {
                            div.tracks[trackIdx + 1].status = TrackDescriptor.Status.Unlocked;
                            needToSave = true;
                        }
                    }
				    else
				    {
                        // last track is t == 2
					    rowCompleted = div.tracks[trackIdx].completed;
				    }
                }
                else
                {
				if (!div.tracks[trackIdx].completed)
				{
					rowCompleted = false;
				}
                }
				
				if (!div.tracks[trackIdx].aced)
				{
					rowAced = false;
				}
			}
			
			// The bonus slot is indexed without a bounds check, so each division needs at least
			// twelve tracks.
			TrackDescriptor bonusTrack = div.tracks[bonusIdx];
			
			if (rowAced)
			{
				if (!bonusTrack.unlocked)
				{
					unlocks.unlockedBonusTrack = true;
					bonusTrack.status = TrackDescriptor.Status.Unlocked;
					needToSave = true;
				}
				
				// Fires on every check while the row stays aced, not only when the bonus track
				// first unlocks.
				GameAchievements.UnlockedBonusTrack(bonusTrack);
			}
			
			//if all completed, unlocked next row if needed
            if (rowCompleted && r < 2)
			{
				// Row 2 is last, so r < 2 keeps this inside the three rows.
				int nextRowFirstIdx = firstTrackIdx+4;
				
				for (int t = 0; t < 3; ++t)
				{
					int trackIdx = nextRowFirstIdx + t;
					
					if (trackIdx >= div.tracks.Count)
					{
						//shouldn't happen on row 1 or 2 (0 and 1), as long as all divisions have at least 9 tracks, but this check is cheap
						break;
					}

                    // Always row 1, 2
                    if (GameABTests.unlockCareerTracksOneByOne && t > 0)
                    {
                        break;
                    }
					
					if (!div.tracks[trackIdx].unlocked)
					{
						div.tracks[trackIdx].status = TrackDescriptor.Status.Unlocked; //no need to update bonus track, as it's unlocked already at this point
						needToSave = true;
					}
				}
			}
		}
		
		//Check if we need to unlock next division
		if (div.divisionNumber+1 < divisions.Count)
		{
			DebugSettings debugSettings = DebugSettings.instance;
			
			DivisionDescriptor nextDiv = divisions[div.divisionNumber+1];
			
			// With alwaysUnlockNextDivision, the check runs even when the next division is already
			// unlocked.
			if (!nextDiv.unlocked || debugSettings.alwaysUnlockNextDivision)
			{
				bool allTracksCompleted = true;
				
				for (int i = 0; i < div.tracks.Count; ++i)
				{
					TrackDescriptor tr = div.tracks[i];
					
					if (tr.bonusTrack)
					{
						continue;
					}
					
					if (!tr.completed)
					{
						allTracksCompleted = false;
						break;
					}
				}
				
				//check if we have an achievement that unlocks this division and do not unlock if yes.
				if (allTracksCompleted && string.IsNullOrEmpty(nextDiv.achievementId) || debugSettings.alwaysUnlockNextDivision)
				{
					// Since && binds before ||, the debug flag always unlocks. Otherwise all
					// non-bonus tracks must be completed and the next division must have no
					// achievement id.
					nextDiv.Unlock();
					unlocks.unlockedDivision = true;
					// Saved immediately, because needToSave only covers div.
					nextDiv.Save();
				}
			}
		}
		
		//save if we need to save, weh!
		if (needToSave)
		{
			div.Save();
		}

		return unlocks;
	}

	public int NumTracks
	{
		get {
			int total = 0;

			for( int i = 0; i < divisions.Count; i++ )
			{
				total += divisions[i].tracks.Count;
			}

			return total;
		}
	}

	public int NumDivisions
	{
		get { return divisions.Count; }
	}

	public TrackDescriptor GetTrack( int trackNumber )
	{
		for( int i = 0; i < divisions.Count; i++ )
		{
			DivisionDescriptor division = divisions[i];

			if( trackNumber < division.tracks.Count )
			{
				// Track numbers run across divisions in order. Example: with twelve tracks each,
				// number 14 is index 2 of the second division. Numbers past the end return null.
				return division.tracks[trackNumber];
			}

			trackNumber -= division.tracks.Count;
		}

		return null;
	}

	public bool IsGameWon()
	{
		foreach( DivisionDescriptor div in divisions )
		{
			// Bonus tracks are not required to win. With no divisions the result is true.
			if( div.tracks.Exists( delegate( TrackDescriptor t ) { return !t.bonusTrack && !t.completed; } ) )
			{
				return false;
			}
		}
		
		return true;
	}

	public void CountCompletedTracks( out int numCompleted, out int numAced )
	{
		numCompleted = numAced = 0;

		for( int i = 0; i < divisions.Count; i++ )
		{
			int div_numCompleted, div_numAced;

			divisions[i].CountCompletedTracks( out div_numCompleted, out div_numAced );

			numCompleted += div_numCompleted;
			numAced      += div_numAced;
		}
	}
	
	public void CountTrackStatus( out int numUnlocked, out int numCompleted, out int numAced )
	{
		numUnlocked = numCompleted = numAced = 0;
		
		for( int i = 0; i < divisions.Count; i++ )
		{
			int div_numUnlocked, div_numCompleted, div_numAced;
			
			divisions[i].CountTrackStatus( out div_numUnlocked, out div_numCompleted, out div_numAced );
			
			numUnlocked += div_numUnlocked;
			numCompleted += div_numCompleted;
			numAced += div_numAced;
		}
	}
}
