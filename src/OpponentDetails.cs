/*
 * Bundles an opponent's profile and display name with an optional replay stream, which is either
 * passed in or read from a file path; Rewind seeks that stream back to its start so it can be read
 * again.
 */
using System.IO;

using UnityEngine;

public class OpponentDetails
{
    #region PROPERTIES
    public Profile    profile { get; private set; }
    public Stream     stream  { get; private set; }
    public string     name    { get; set; }
    #endregion

    public OpponentDetails(Profile profile)
    {
        this.profile = profile;
        this.name    = profile.name;
    }

    public OpponentDetails(Profile profile, Stream stream)
        : this(profile)
    {
        this.stream = stream;
    }
    
    public OpponentDetails(Profile profile, string replayPath)
        : this(profile)
    {
        this.stream = GameSystem.ReadReplayBlobFile(replayPath);
        // A failed read only logs an error; stream stays null, and Rewind then skips the seek.
        if (this.stream == null)
        {
            Debug.LogError("Failed to read replay at path=" + replayPath);
        }
    }

    #region Methods
    public void Rewind()
    {
        if (this.stream != null)
        {
            stream.Seek(0, SeekOrigin.Begin);
        }
    }
    #endregion
}
