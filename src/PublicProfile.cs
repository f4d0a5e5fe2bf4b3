/*
 * Keeps the local player's public profile: its identity fields, social counts, bike skin, bike
 * class and PvP stats, stored in a file and synchronized with a server. GetMe creates the one
 * shared instance on first use, loads it from disk and registers it with the Synchronizer;
 * DestroyMe unregisters it and drops it. AsDictionary and FromDictionary convert between the
 * fields and a dictionary whose profile data sits under the "version1" key, and Save and Load
 * write and read that dictionary. Merge settles a server copy against the local one by
 * modification date, and MergePvpStats combines the counters so neither side's counts go down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Drasania.Net;
using UnityEngine;

/// <summary>
/// A serializable class representing a player's public profile.
/// </summary>
public class PublicProfile: Profile, Synchronizable
{
    /// <summary>
    /// Backing field for bikeClass; it is written under the "bike class" key and falls back to
    /// Bike.defaultClass when a stored profile lacks that key.
    /// </summary>
    private int m_bikeClass;
    public int bikeClass
    {
        get
        {
            return m_bikeClass;
        }
        set
        {
            m_bikeClass = value;
        }
    }

    public int following = 0;                   //< Number of players followed
    public int followers = 0;                   //< Number of players following
    public PlayerSkin playerSkin = new PlayerSkin();        //< Player bike skin
    public BikeSound.RiderVoice voice = BikeSound.RiderVoice.Male;

    /// <summary>
    /// Compared with the server's date in Merge to decide which side wins; MinValue means no save
    /// has been stamped yet.
    /// </summary>
    private DateTime modificationDate = DateTime.MinValue;

    public PvPStats pvpStats = new PvPStats();

    /// <summary>
    /// Holds every top-level key other than "version1" that came from a file or the server, so
    /// AsDictionary can write those keys back out unchanged next to "version1".
    /// </summary>
    private Dictionary<string, object> unknownData = new Dictionary<string, object>();

    public Profile ToProfile()
    {
        return new Profile(this);
    }

    /// <summary>
    /// A struct containing a snapshot of a player's public PvP stats.
    /// </summary>
    public struct PvPStats
    {
        /// <summary>
        /// These are plain value fields of a struct, so changes made through CompleteChallenge last
        /// only when it is called on the pvpStats field itself and not on a copy.
        /// </summary>
        public int challengesCreated;       //< Number of challenges player has created
        public int challengesAccepted;      //< Number of challenges player has accepted
        public int challengesCompleted;     //< Number of challenges player has completed
        public int challengesWon;           //< Number of challenges player has won
        public int challengesLost;          //< Number of challenges player has lost
        public int winningStreak;           //< Current winning streak
        public int losingStreak;            //< Current losing streak
        public int longestWinningStreak;    //< Longest winning streak
        public int longestLosingStreak;     //< Longest losing streak
        public int randomMatchesCreated;    //< Number of random matches player has created
        public int randomMatchesAccepted;   //< Number of random matches player has accepted
        
        /// <summary>
        /// A null result counts the challenge as completed but leaves won, lost and both streaks
        /// alone. Example of a win: winningStreak 2 and longestWinningStreak 2 become 3 and 3, and
        /// losingStreak goes to 0.
        /// </summary>
        public void CompleteChallenge(bool? won)
        {
            this.challengesCompleted++;
            if (won != null)
            {
                if ((bool) won)
                {
                    this.challengesWon++;
                    winningStreak++;
                    losingStreak = 0;
                    longestWinningStreak = Math.Max(winningStreak, longestWinningStreak);
                }
                else
                {
                    this.challengesLost++;
                    winningStreak = 0;
                    losingStreak++;
                    longestLosingStreak = Math.Max(losingStreak, longestLosingStreak);
                }
            }
        }
    }

    private static PublicProfile myself = null;

    /// <summary>
    /// On first call, "You" is set as the name before Load, so it stays only when no file exists or
    /// the stored name is null. Registering with the Synchronizer is what brings Merge and
    /// AsDictionary into server synchronization.
    /// </summary>
    public static PublicProfile GetMe()
    {
        if (myself == null)
        {
            myself = new PublicProfile();
            myself.name = "You";
            myself.Load();
            MonoSingleton<Synchronizer>.instance.AddSynchronizeable(myself);
        }
        return myself;
    }

	/// <summary>
	/// Unregisters first so the Synchronizer does not keep the old instance; the next GetMe builds
	/// and loads a fresh one.
	/// </summary>
	public static void DestroyMe() 
	{
        if (myself != null)
        {
            MonoSingleton<Synchronizer>.instance.RemoveSynchronizeable(myself);
            myself = null;
        }
	}

    /// <summary>
    /// Either credential may be absent; in that case its ids are set to null rather than left at
    /// their old values.
    /// </summary>
    public void CopyFromUser(User user)
    {
        if (user == null) return;
        FacebookCredentials facebook = user.GetCredentials<FacebookCredentials>();
        TwitterCredentials twitter = user.GetCredentials<TwitterCredentials>();
        userId = user.userId;
        name = user.username;
        facebookId = facebook == null ? null : facebook.facebookId;
        twitterId = twitter == null ? null : twitter.twitterId;
        twitterHandle = twitter == null ? null : twitter.twitterHandle;
    }

    /// <summary>
    /// Stamps the time before saving so the stored file and the later Merge comparison both see the
    /// new date.
    /// </summary>
    public void UpdateModificationDateAndSave()
    {
        modificationDate = TimeUtil.serverTimeIfAvailable;
        Save();
    }

    public static string GetSaveDirectoryPath()
    {
        return Path.Combine(Paths.DocumentsPath, "Progress");
    }                   

    /// <summary>
    /// Uses the same DebugSettings flag as Save and Load, so the file name always matches the
    /// format it is written in: plain JSON or the encrypted form.
    /// </summary>
    public static string GetSaveFilePath()
    {
        if (DebugSettings.instance.useRawUserFiles)
        {
            return Path.Combine(GetSaveDirectoryPath(), "public_profile.json");
        }
        else
        {
            return Path.Combine(GetSaveDirectoryPath(), "public_profile.msm2");
        }
    }

    private void Load()
    {
        // Reset before reading, so when no file exists the profile counts as never modified.
        modificationDate = DateTime.MinValue;

        try
        {
            string path = GetSaveFilePath();

            if(File.Exists(path))
            {
                MutableDictionary data;
                if (DebugSettings.instance.useRawUserFiles)
                    data = new MutableDictionary(path, true);
                else
                    data = new MutableDictionary(ZipUtil.LoadJSONEncrypted(path, true));
                FromDictionary(data.hashtable);
            }
        }
        catch (Exception e)
        {
            // A missing or unreadable file is not rethrown: errors are logged and the profile
            // keeps whatever values it already had.
            Debug.LogError("Failed to load player profile.");
            Debug.LogException(e);
        }
    }

    #region Synchronizable

    public string identifier
    {
        get { return "public-profile"; }
    }

    public bool isPublic
    {
        get { return true; }
    }

    public Dictionary<string, object> AsDictionary()
    {
        Dictionary<string, object> data = new Dictionary<string, object>();

        data["userId"] = userId;
        data["name"] = name;
        // Region is written only under a nation, matching FromDictionary, which looks up the
        // region only through the nation it found.
        if (nation != null)
        {
            data["nation"] = nation.id;
            if (region != null)
            {
                data["region"] = region.id;
            }
        }
        data["following"] = following;
        data["followers"] = followers;
        data["twitterId"] = twitterId;
        data["twitterHandle"] = twitterHandle;
        data["facebookId"] = facebookId;
        data["division"] = division;
        data["skin"] = playerSkin.ToDictionary();
        data["bike class"] = m_bikeClass;
        
        Dictionary<string, object> pvpData = new Dictionary<string, object>();
        pvpData["challengesCreated"] = pvpStats.challengesCreated;
        pvpData["challengesAccepted"] = pvpStats.challengesAccepted;
        pvpData["challengesCompleted"] = pvpStats.challengesCompleted;
        pvpData["challengesWon"] = pvpStats.challengesWon;
        pvpData["challengesLost"] = pvpStats.challengesLost;
        pvpData["winStreak"] = pvpStats.winningStreak;
        pvpData["losingStreak"] = pvpStats.losingStreak;
        pvpData["longestWinningStreak"] = pvpStats.longestWinningStreak;
        pvpData["longestLosingStreak"] = pvpStats.longestLosingStreak;
        pvpData["randomMatchesCreated"] = pvpStats.randomMatchesCreated;
        pvpData["randomMatchesAccepted"] = pvpStats.randomMatchesAccepted;
        data["pvpStats"] = pvpData;

        data["modification date"] = modificationDate.Ticks;
        data["profile level"] = level;
        data["profile paragon"] = paragon;
        data["profile levelProgress"] = levelProgress;

        // Profile fields are nested one level under "version1"; the unknownData keys are copied
        // beside it, and since that map never holds "version1" they cannot replace the profile
        // data.
        Dictionary<string, object> root = new Dictionary<string, object>();
        root["version1"] = data;
        foreach (KeyValuePair<string, object> entry in unknownData)
        {
            root[entry.Key] = entry.Value;
        }
        return root;
    }

    public void FromDictionary(Dictionary<string, object> dictionary)
    {
        foreach (KeyValuePair<string, object> entry in dictionary)
        {
            if (entry.Key == "version1")
            {
                var data = new MutableDictionary((Dictionary<string, object>)entry.Value);
                userId = (string)data["userId"];
                // A null stored name keeps the current one, such as the "You" set by GetMe.
                name = (string)data["name"] ?? name;
                nation = Nation.GetNation((string)data["nation"]);
                if (nation != null)
                {
                    region = nation.GetRegion((string)data["region"]);
                }
                following = (int)data["following"];
                followers = (int)data["followers"];
                twitterId = (string)data["twitterId"];
                twitterHandle = (string)data["twitterHandle"];
                facebookId = (string)data["facebookId"];
                division = (int)data["division"];
                if (data.HasKey("bike class")) bikeClass = (int) data["bike class"];
                else bikeClass = Bike.defaultClass;
                if (data.HasKey("skin")) playerSkin.LoadFromDictionary((MutableDictionary)data["skin"]);
                // Passing true takes the stored current streaks as they are, while the totals
                // still keep the larger of stored and in-memory values.
                MergePvpStats(data, true);
                // WithDefault supplies 1, 0 and 0 when these keys are missing from older data.
                level = data["profile level"].WithDefault(1);
                paragon = data["profile paragon"].WithDefault(0);
                levelProgress = data["profile levelProgress"].WithDefault(0);
                if (data.HasKey("modification date"))
                {
                    long ticks = (long)data["modification date"];
                    modificationDate = new DateTime(ticks);
                }
            }
            else
            {
                unknownData[entry.Key] = entry.Value;
            }
        }
    }

    public void Save()
    {
        if (DebugSettings.instance.useRawUserFiles)
            new MutableDictionary(AsDictionary()).SaveToFile(GetSaveFilePath());
        else
            ZipUtil.SaveJSONEncrypted(AsDictionary(), GetSaveFilePath());
    }

    /// <summary>
    /// Returns true when the local copy won and its PvP counters had to be combined with the
    /// server's, meaning the result should be uploaded. A server copy with no date is read as
    /// DateTime.MaxValue ticks; SyncUtil decides which side is newer.
    /// </summary>
    public bool Merge(Dictionary<string, object> server)
    {
        bool needsUpload = false;
        var serverData = new MutableDictionary(server.GetRequiredValue<Dictionary<string, object>>("version1"));
        long serverTicks = serverData["modification date"].WithDefault(DateTime.MaxValue.Ticks);
        DateTime serverModDate = new DateTime(serverTicks);

        if (SyncUtil.IsLocalNewerThanServer(modificationDate, serverModDate))
        {
            // Equal dates mean both sides already hold the same save, so nothing is merged and no
            // upload is asked for.
            if (modificationDate != serverModDate)
            {
                // False keeps the local current streaks unless both are zero; totals and longest
                // streaks take the larger value from either side.
                MergePvpStats(serverData, false);
                needsUpload = true;
            }
            foreach (KeyValuePair<string, object> entry in server)
            {
                if (entry.Key != "version1")
                {
                    unknownData[entry.Key] = entry.Value;
                }
            }
        }
        else
        {
            // The server copy is newer, so it replaces the local fields; because FromDictionary
            // also uses MergePvpStats, PvP totals still never decrease.
            FromDictionary(server);
        }
        return needsUpload;
    }

    /// <summary>
    /// Merges the specified PvP stats dictionary with the local stats.
    /// </summary>
    /// <param name="dict">Dict.</param>
    /// <param name="dictIsNewer">Whether the dictionary's current streaks replace the local ones.</param>
    private void MergePvpStats(MutableDictionary dict, bool dictIsNewer)
    {
        // Without a "pvpStats" entry the local stats stay as they are. Example: local
        // challengesWon 5 and stored 7 gives 7, while local 9 and stored 7 keeps 9.
        if (dict.HasKey("pvpStats"))
        {
            var pvpData = (MutableDictionary)dict["pvpStats"];
            pvpStats.challengesCreated = Mathf.Max(pvpStats.challengesCreated, (int)pvpData["challengesCreated"]);
            pvpStats.challengesAccepted = Mathf.Max(pvpStats.challengesAccepted, (int)pvpData["challengesAccepted"]);
            pvpStats.challengesCompleted = Mathf.Max(pvpStats.challengesCompleted, (int)pvpData["challengesCompleted"]);
            pvpStats.challengesWon = Mathf.Max(pvpStats.challengesWon, (int)pvpData["challengesWon"]);
            pvpStats.challengesLost = Mathf.Max(pvpStats.challengesLost, (int)pvpData["challengesLost"]);
            // Current streaks cannot be combined by taking a maximum, so one side is taken whole:
            // the dictionary's when it is newer, or when the local side has no streak going.
            if (dictIsNewer || (pvpStats.winningStreak == 0 && pvpStats.losingStreak == 0))
            {
                pvpStats.winningStreak = (int)pvpData["winStreak"];
                pvpStats.losingStreak = (int)pvpData["losingStreak"];
            }
            pvpStats.longestWinningStreak = System.Math.Max((int)pvpData["longestWinningStreak"], pvpStats.longestWinningStreak);
            pvpStats.longestLosingStreak = System.Math.Max((int)pvpData["longestLosingStreak"], pvpStats.longestLosingStreak);
            pvpStats.randomMatchesCreated = Mathf.Max(pvpStats.randomMatchesCreated, (int)pvpData["randomMatchesCreated"]);
            pvpStats.randomMatchesAccepted = Mathf.Max(pvpStats.randomMatchesAccepted, (int)pvpData["randomMatchesAccepted"]);
        }
    }

    /// <summary>
    /// After the delete, Load finds no file, so only modificationDate goes back to MinValue and the
    /// other in-memory fields keep their values. Any exception is swallowed.
    /// </summary>
    public void Wipe()
    {
        try
        {
            File.Delete(GetSaveFilePath());
            Load();
        }
        catch
        {
        }
    }

    #endregion
}
