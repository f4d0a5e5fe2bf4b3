/*
 * Reads a binary replay recording and plays it back by time. LoadFromStream reads a header, then
 * seeks to the frames, the skin JSON and the event list at the offsets the header gives. LoadFrame
 * then walks forward or backward through the frames to the ones around a requested time,
 * interpolates between them into middleFrame, derives velocities, copies the results into the
 * public position and wheel fields, and fires every recorded event up to that time through a
 * ReplayEventPlayer. RestartFromBeginning resets the frame index and the event enumerator, and a
 * load has to succeed before LoadFrame is called.
 */
using System.IO;
using UnityEngine;

public enum ReplayEventType
{
    None,
    Accelerate,
    Decelerate,
    Flip,
    Fence,
}

/// <summary>
/// A complete replay event.
/// </summary>
public struct ReplayEvent
{
    public ReplayEventType type;
    public float time;

    /// <summary>
    /// Time defaults to 0, so an event built this way fires as soon as it is reached.
    /// </summary>
    public ReplayEvent(ReplayEventType type)
    {
        this.type = type;
        this.time = 0;
    }

    public ReplayEvent(ReplayEventType type, float time)
    {
        this.type = type;
        this.time = time;
    }
}

/// <summary>
/// An event to be played back.
/// </summary>
public class ReplayEventPlayer
{
    public ReplayBike bike;

    /// <summary>
    /// None is not handled by the switch and does nothing; events are dropped when no bike is
    /// attached or the bike is disabled.
    /// </summary>
    public void PlayEvent(ReplayEvent ev)
    {
        if (bike == null || bike.enabled == false)
        {
            return;
        }
        switch (ev.type)
        {
            case ReplayEventType.Accelerate:
                bike.isThrottling = true;
                break;
            case ReplayEventType.Decelerate:
                bike.isThrottling = false;
                break;
            case ReplayEventType.Fence:
                bike.PlayFenceSound();
                break;

            case ReplayEventType.Flip:
                bike.PlayFlipSound();
                break;
        }
    }
}

public class Replay
{
    public enum Versions
    {
        FirstVersion,
        VoiceFirstIntroduced,
        /// <summary>
        /// CurrentVersion is an alias, so ReplayVersionNumber follows whichever version is listed
        /// last here.
        /// </summary>
        CurrentVersion = VoiceFirstIntroduced,
    }
    public class Header
    {
        public const uint ReplayMagicNumber = 0xC2055;
        public const ushort ReplayVersionNumber = (ushort) Versions.CurrentVersion; // bump this every time you want to break the replay format
        public string trackFilename;
        public byte trackVersion;
        public byte bikeClass;
        /// <summary>
        /// These three start positions are byte offsets from the start of the stream, and each
        /// section reader seeks to one before reading.
        /// </summary>
        public long startPositionFrames;
        public long startPositionEvents;
        public long startPositionSkin;
        public int numberOfFrames;
        public int numberOfEvents;
        public float minRPM;
        public float maxRPM;
        public float minLoad;
        public float maxLoad;
        public float finishTime;
        public byte voice;
    }

    public class Wheel
    {
        public Vector2 pos;
        public Vector2 vel;
        public float angVel; // radians/s
        public bool inContact;
        public float dustStrength;
    }

    private Header theHeader = new Header();

    /// <summary>
    /// RestartFromBeginning runs while events is still null, so eventsEnum is only set once a load
    /// has read the events.
    /// </summary>
    public Replay()
    {
        middleFrame = new BikePhysFrame();
        rearWheel = new Wheel();
        frontWheel = new Wheel();

        fileOpen = false;
        loadBuffer = null;
        header.finishTime = -1;
        header.trackVersion = 0;
        header.trackFilename = string.Empty;
        skin = null;
        events = null;
        nextEvent = new ReplayEvent(ReplayEventType.None);
        eventPlayer = new ReplayEventPlayer();
        bikePos.Set(0f, 0f);
        riderPos.Set(0f, 0f);
        riderVelocity.Set(0f, 0f);
        offset.Set(0f, 0f);

        RestartFromBeginning();
    }

    private BikePhysFrame lastFrame;

    public BikePhysFrame middleFrame;
    private BikePhysFrame nextFrame;
    private Vector2 offset;
    private int loadBufferReadIndex;
    private BikePhysFrame[] loadBuffer;
    private bool fileOpen;
    public Vector2 bikePos;
    public Vector2 riderPos;
    public Vector2 riderVelocity;
    public Wheel rearWheel;
    public Wheel frontWheel;
    private ReplayEventList events;
    private ReplayEvent nextEvent;
    private ReplayEventListEnum eventsEnum;
    public ReplayEventPlayer eventPlayer;
    public BikeSkin skin;

    /// <summary>
    /// The replay header. NEVER cache this value. always get it via this property.
    /// "performance is not a factor here", anyway.
    /// </summary>
    public Header header
    {
        get { return theHeader; }
    }
    public float opponentFinishTime
    {
        get { return header.finishTime; }
    }

    public BikeSound.RiderVoice voice
    {
        get
        {
            try
            {
                // Enum.IsDefined throws when the value's type differs from the enum's underlying
                // type, which is why both an undefined value and an exception fall back to Male.
                if (System.Enum.IsDefined(typeof(BikeSound.RiderVoice), header.voice))
                    return (BikeSound.RiderVoice)header.voice;
                return BikeSound.RiderVoice.Male;
            }
            catch
            {
                return BikeSound.RiderVoice.Male;
            }
        }
    }

    /// <summary>
    /// Repositions read pointers to the beginning of the replay.
    /// </summary>
    public void RestartFromBeginning()
    {
        // Index 0 tells LoadFrame to prime lastFrame and nextFrame from the first frame on its
        // next forward call.
        loadBufferReadIndex = 0;
        middleFrame.timeSinceStart = 0;
        middleFrame.flags.Clear();

        nextEvent = new ReplayEvent(ReplayEventType.None);
        if(events != null)
        {
            eventsEnum = events.GetEnumerator();
        }
    }

    public bool IsReadFileOpen()
    {
        return fileOpen;
    }

    /// <summary>
    /// Closes all open files.
    /// </summary>
    public void CloseAllFiles()
    {
        if (fileOpen)
        {
            loadBuffer = null;
            events = null;
            eventsEnum = null;
            nextEvent = new ReplayEvent(ReplayEventType.None);
            fileOpen = false;
        }
    }

    public bool LoadFromZipFile(string zip, string replay)
    {
        Debug.Log("Opening replay " + replay);
        try
        {
            using (var zipStream = File.OpenRead(zip))
            {

                // The size only sets the initial capacity of the memory stream, with 4096 when it
                // is not positive; the zip stream is rewound afterwards because the size lookup
                // reads the same stream.
                int dataLen = (int)ZipUtil.GetFileSize(replay + ".replay", zipStream, true);
                zipStream.Seek(0, SeekOrigin.Begin);
                Stream replayData = new MemoryStream(dataLen > 0 ? dataLen : ( 4096));
                bool result = ZipUtil.UnpackFile(replay + ".replay", zipStream, replayData, false);
                if (!result)
                    return false;
                // Unpacking leaves replayData positioned at its end; LoadFromStream seeks back to
                // 0 itself.
                return LoadFromStream(replayData);
            }
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("Failed to load replay: " + e);
            fileOpen = false;
            return false;
        }
    }

    public bool LoadFromFile(string path)
    {
        // Unlike LoadFromZipFile, this has no catch, so errors from opening or reading reach the
        // caller.
        using(FileStream file = File.Open(path, FileMode.Open))
        {
            return LoadFromStream(file);
        }
    }

    #region loadStreamHelpers

    private bool ReadHeader(BinaryReader reader)
    {
        // The fields are read in on-disk order; the version number only decides whether the
        // trailing voice byte exists.
        uint magic = reader.ReadUInt32();
        if (magic != Header.ReplayMagicNumber)
        {
            Debug.LogWarning("Replay has wrong magic number: " + magic);
            // Closing the BinaryReader also closes the stream it reads from.
            reader.Close();
            fileOpen = false;
            return false;
        }
        ushort versionNumber = reader.ReadUInt16();
        header.finishTime = reader.ReadSingle();
        header.numberOfFrames = reader.ReadInt32();
        header.numberOfEvents = reader.ReadInt32();
        header.startPositionSkin = reader.ReadInt64();
        header.startPositionFrames = reader.ReadInt64();
        header.startPositionEvents = reader.ReadInt64();
        header.trackFilename = reader.ReadString();
        header.trackVersion = reader.ReadByte();
        header.bikeClass = reader.ReadByte();
        header.minRPM = reader.ReadSingle();
        header.maxRPM = reader.ReadSingle();
        header.minLoad = reader.ReadSingle();
        header.maxLoad = reader.ReadSingle();
        if (versionNumber >= (int)Versions.VoiceFirstIntroduced)
            header.voice = reader.ReadByte();
        return true;
    }


    private void ReadEvents(BinaryReader reader)
    {
        reader.BaseStream.Seek(header.startPositionEvents, SeekOrigin.Begin);
        events = new ReplayEventList(header.numberOfEvents);
        events.ReadFromFile(reader);
    }

    private void ReadSkin(BinaryReader reader)
    {
        reader.BaseStream.Seek(header.startPositionSkin, SeekOrigin.Begin);
        try
        {
            // The skin is stored as one length-prefixed string of JSON; if it cannot be read or
            // parsed, a default skin built from zeros is used so loading can go on.
            string data = reader.ReadString();
            skin = new BikeSkin(new MutableDictionary(JSON.DeserializeString(data)), null, null);
        }
        catch (System.Exception e)
        {
            Debug.LogException(e);
            Debug.LogWarning("using default skin instead...");
            skin = new BikeSkin(0, 0, null);
        }
    }

    private static bool FitsInStream(Stream stream, long start, int count)
    {
        long length = stream.Length;
        // Comparing against length - start only after start <= length holds avoids adding start
        // and count. Example: length 100, start 90, count 20 fails because 20 > 10.
        return start >= 0 && count >= 0 && start <= length && count <= length - start;
    }

    private void ReadFrames(BinaryReader reader)
    {
        reader.BaseStream.Seek(header.startPositionFrames, SeekOrigin.Begin);
        // Reads numberOfFrames consecutive frames; each frame's reader gets the header.
        loadBuffer = new BikePhysFrame[header.numberOfFrames];
        for (int i = 0; i < loadBuffer.Length; i++)
        {
            BikePhysFrame frame = new BikePhysFrame();
            frame.ReadFromFile(reader, header);
            loadBuffer[i] = frame;
        }
    }

    #endregion

    public bool LoadFromStream(Stream stream)
    {
        if (stream == null)
        {
            Debug.LogError("null Stream");
            fileOpen = false;
            return false;
        }

        stream.Seek(0, SeekOrigin.Begin);

        BinaryReader reader = new BinaryReader(stream);

        bool ok = ReadHeader(reader);
        if (!ok || header.numberOfFrames < 1)
            return false;

        // Frame and event counts are checked against the bytes left after their offsets, so a
        // header with offsets or counts the stream cannot contain is rejected before any section
        // is read.
        if (!FitsInStream(stream, header.startPositionFrames, header.numberOfFrames) ||
            !FitsInStream(stream, header.startPositionEvents, header.numberOfEvents) ||
            header.startPositionSkin < 0 || header.startPositionSkin > stream.Length)
        {
            Debug.LogWarning("Replay header does not match the replay data length");
            fileOpen = false;
            return false;
        }

        // Each section reader seeks to its own offset, so the call order does not depend on the
        // layout, but events must be read before RestartFromBeginning creates their enumerator.
        ReadFrames(reader);
        ReadSkin(reader);
        ReadEvents(reader);

        RestartFromBeginning();

        //update middleFrame to match begin
        LoadFrame(float.NegativeInfinity);
        fileOpen = true;
        return true;
    }


    /// <summary>
    /// Returns the length of the replay in seconds.
    /// </summary>
    public float GetReplayTimeLength()
    {
        // Requires a loaded replay; this is the timestamp of the last frame.
        return loadBuffer[loadBuffer.Length-1].timeSinceStart;
    }

    private bool HaveNotFoundFrame(float replayTime, bool reverse)
    {
        // Forward: true while nextFrame is still earlier than the target. Reverse: true while it
        // is still later.
        return (nextFrame.timeSinceStart < replayTime && !reverse) || (nextFrame.timeSinceStart > replayTime && reverse);
    }

    public BikePhysFrame LoadFrame(float replayTime, bool reverse = false)
    {
        if(loadBufferReadIndex == 0 && !reverse)
        {
            lastFrame = nextFrame = loadBuffer[loadBufferReadIndex++];
            middleFrame.flags = lastFrame.flags;
        }

        if (HaveNotFoundFrame(replayTime, reverse))
        {
            middleFrame.flags.Clear();

            // Example going forward with frames at 0, 0.1 and 0.2, index 1 after priming, target
            // 0.15: the pairs move to (0, 0.1), then (0.1, 0.2), and the loop stops with the index
            // at 3.
            while (HaveNotFoundFrame(replayTime, reverse))
            {
                lastFrame = nextFrame;
                // Each passed frame's flags are combined into middleFrame.flags through Merge, so
                // flags from frames between two calls still reach middleFrame.
                middleFrame.flags.Merge(lastFrame.flags);

                if (!reverse && loadBufferReadIndex < loadBuffer.Length)
                {

                    // Past the last frame the loop breaks with lastFrame equal to nextFrame, which
                    // the equal-time branch below handles.
                    nextFrame = loadBuffer[Mathf.Clamp(loadBufferReadIndex++, 0,
                        loadBuffer.Length-1)];
                }
                else if(reverse && loadBufferReadIndex >= 0)
                {
                    nextFrame = loadBuffer[Mathf.Clamp(loadBufferReadIndex--, 0,
                        loadBuffer.Length-1)];
                }
                else
                {
                    break;
                }
            }
        }

        float alpha;
        // Leaving a crash means the bike jumps to a reset position, so no interpolation or
        // velocity is taken across the jump.
        if (lastFrame.flags.crashing && !nextFrame.flags.crashing)
        {
            //reset
            alpha = 0f;
            riderVelocity.Set(0f, 0f);
            rearWheel.vel.Set(0f, 0f);
            frontWheel.vel.Set(0f, 0f);
            nextFrame.rearDust.strength = 0f;
            nextFrame.frontDust.strength = 0f;
            nextFrame.rearWheel.angVel = 0f;
            nextFrame.frontWheel.angVel = 0f;
        }
        else if(nextFrame.timeSinceStart == lastFrame.timeSinceStart)
        {
            alpha = 0f;
            // no velocity
            riderVelocity.Set(0f, 0f);
            rearWheel.vel.Set(0f, 0f);
            frontWheel.vel.Set(0f, 0f);
            nextFrame.rearDust.strength = 0f;
            nextFrame.frontDust.strength = 0f;
            nextFrame.rearWheel.angVel = 0f;
            nextFrame.frontWheel.angVel = 0f;
        }
        else
        {
            float dt = nextFrame.timeSinceStart - lastFrame.timeSinceStart;
            // Example: lastFrame at 1.0, nextFrame at 1.5, replayTime 1.2 gives dt 0.5 and alpha
            // 0.4; a torso x going from 10 to 12 gives riderVelocity.x 4.
            alpha = (replayTime - lastFrame.timeSinceStart) / dt;

            riderVelocity.x = (nextFrame.torso.x - lastFrame.torso.x) / dt;
            riderVelocity.y = (nextFrame.torso.y - lastFrame.torso.y) / dt;

            rearWheel.vel.x = (nextFrame.rearWheel.x - lastFrame.rearWheel.x) / dt;
            rearWheel.vel.y = (nextFrame.rearWheel.y - lastFrame.rearWheel.y) / dt;

            frontWheel.vel.x = (nextFrame.frontWheel.x - lastFrame.frontWheel.x) / dt;
            frontWheel.vel.y = (nextFrame.frontWheel.y - lastFrame.frontWheel.y) / dt;
        }

        middleFrame.Interpolate(lastFrame, nextFrame, alpha);
        // offset is zero from the constructor and is not changed in this class.
        middleFrame.frame.x += offset.x;
        middleFrame.frame.y += offset.y;
        middleFrame.torso.x += offset.x;
        middleFrame.torso.y += offset.y;

        bikePos.x = middleFrame.frame.x;
        bikePos.y = middleFrame.frame.y;
        riderPos.x = middleFrame.torso.x; //not actual rider position, but approximate
        riderPos.y = middleFrame.torso.y;

        rearWheel.pos.x = middleFrame.rearWheel.x;
        rearWheel.pos.y = middleFrame.rearWheel.y;
        frontWheel.pos.x = middleFrame.frontWheel.x;
        frontWheel.pos.y = middleFrame.frontWheel.y;
        rearWheel.angVel = middleFrame.rearWheel.angVel;
        frontWheel.angVel = middleFrame.frontWheel.angVel;
        rearWheel.inContact = middleFrame.flags.rearWheelContact;
        frontWheel.inContact = middleFrame.flags.frontWheelContact;

        rearWheel.dustStrength = middleFrame.rearDust.strength;
        frontWheel.dustStrength = middleFrame.frontDust.strength;

        // nextEvent holds one event read ahead; each event with time up to replayTime is played in
        // list order. Events only move forward, so reverse playback replays none until
        // RestartFromBeginning.
        while (true)
        {
            // get next event
            if (nextEvent.type == ReplayEventType.None)
            {
                if (eventsEnum.MoveNext())
                {
                    nextEvent = eventsEnum.Current;
                }
                else
                {
                    break;
                }
            }

            if (nextEvent.time <= replayTime)
            {
                if (eventPlayer != null)
                {
                    eventPlayer.PlayEvent(nextEvent);
                }
                nextEvent = new ReplayEvent(ReplayEventType.None);
            }
            else
            {
                break;
            }
        }
        return middleFrame;
    }
}
