/*
 * Stores a challenge track's level id, name, environment and lap count, and converts it to and
 * from a JSON object. When no environment is given, one of three environments is picked from the
 * track name's hash, so the same name always maps to the same environment. Deserialize accepts
 * either plain JSON or JSON that was itself stored as a quoted, escaped string.
 */
using System.Collections.Generic;
using UnityEngine;
using Drasania.Net;
using System.Linq;
using System;

public class ChallengeTrack
{
    public ChallengeTrack(string levelId, string name, string environment, int laps)
    {
        this.levelId = levelId;
        this.name = name;
        this.laps = laps;
        this.environment = environment;
        // A null or empty environment falls back to the name-derived pick, so a deserialized track
        // with no "environment" key still gets one.
        if (string.IsNullOrEmpty(this.environment))
        {
            this.environment = GetEnvironment(name);
        }
    }
    
    public string levelId;
    public string environment;
    public int laps;
    public string name;
    
    public string pathInTrackZip
    {
        get
        {
            return Level.GetPathFromID(levelId);
        }
    }
    
    public string Serialize()
    {
        Dictionary<string, object> json = new Dictionary<string, object>();
        // Laps is written as a long to match Deserialize, which reads it back as a long before
        // narrowing to int.
        json["laps"] = (long)laps;
        json["name"] = name;
        json["environment"] = environment;
        json["levelId"] = levelId;
        
        return JSON.Serialize(json);
    }
    
    public static ChallengeTrack Deserialize(string json)
    {
        int count = json.Length;
        // Removing outer quotes signals the JSON arrived as a string literal, so escaped quotes
        // are then unescaped too; for example "{\"laps\":3}" becomes {"laps":3}.
        json = json.Trim('\"');
        if(json.Length != count)
        {
            Debug.Log("trimmed json from dubble quotes");
            count = json.Length;
            json = json.Replace("\\\"", "\"");
            if(json.Length != count)
            {
                Debug.Log("removed escaping from json");
            }
        }
    
        var jsonData = JSON.DeserializeString( json , false );
        
        var levelId = jsonData.GetRequiredValue<string>("levelId");
        var laps = (int)jsonData.GetRequiredValue<long>("laps");
        var name = jsonData.GetRequiredValue<string>("name");
        // Environment is optional; null here makes the constructor derive it from the name.
        var environment = jsonData.GetValue<string>("environment", null);
        
        return new ChallengeTrack(levelId, name, environment, laps);
    }
    
    public static string GetEnvironment(Level level)
    {
        if(!string.IsNullOrEmpty(level.environment))
        {
            return level.environment;
        }
        
        return GetEnvironment(level.name);
    }
    
    public static string GetEnvironment(string trackName)
    {
        //use random roulette to determine track type
        int oldSeed = UnityEngine.Random.seed;
        // Seeding from the name's hash makes the draw repeatable per name.
        UnityEngine.Random.seed = trackName.GetHashCode();
        float playList = UnityEngine.Random.value;
        string environment;
        // Random.value lies in [0,1], split into roughly equal thirds; a value of 0.5 gives
        // "stadium".
        if(playList < 0.333f)
        {
            environment = "mountain";
        }
        else if(playList < 0.666f)
        {
            environment = "stadium";
        }
        else
        {
            environment = "desert";
        }
        // Restoring the previous seed keeps this lookup from disturbing other users of the global
        // generator.
        UnityEngine.Random.seed = oldSeed;
        return environment;
    }
}
