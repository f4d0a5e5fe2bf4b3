/*
 * A Bike whose state comes from a Replay instead of physics. The static loaders build a Replay
 * from a file, zip or stream and hand it to LoadReplay, which creates the prefab and connects the
 * replay, the skinned ReplayBikeNode and the event player to the new bike. Each tick, LoadFrame
 * moves the replay to a time and UpdateBikeState copies the result into the Bike fields and the
 * engine sound; UpdateGraphics and UpdateReplay then update the sprites, dust and fade.
 */
using System.IO;
using UnityEngine;

public class ReplayBike: Bike
{
    public Replay replay;
    bool isOnLastFrame = false;

    /// <summary>
    /// Helper reference for derived class.
    /// </summary>
    public ReplayBikeNode replayBikeNode
    {
        get
        {
            return (ReplayBikeNode)bikeNode;
        }
    } 

    public static ReplayBike LoadFromFile(string replayFile, ReplayBike prefab, BikeSkin skin = null, PlayerBikeNode playerNode = null)
    {
        Replay replay = new Replay();
        if (!replay.LoadFromFile(replayFile))
        {
            return null;
        }

        return LoadReplay(replay, prefab, skin, playerNode);
    }

    public static ReplayBike LoadFromZipFile(string zip, string replayFile, ReplayBike prefab, BikeSkin skin = null, PlayerBikeNode playerNode = null)
    {
        Replay replay = new Replay();
        if (!replay.LoadFromZipFile(zip, replayFile))
        {
            return null;
        }

        // The separate ".skin" entry is read only when the caller gave no skin; if it fails, skin
        // stays null and LoadReplay uses the skin stored in the replay.
        if (skin == null)
        {
            using (var zipStream = File.OpenRead(zip))
            using (var memStream = new MemoryStream())
            {
                bool result = ZipUtil.UnpackFile(replayFile + ".skin", zipStream, memStream, false);
                memStream.Seek(0, SeekOrigin.Begin);
                if (result)
                {
                    try
                    {
                        skin = new BikeSkin(new MutableDictionary(memStream), null, null);
                    }
                    catch (System.Exception)
                    {
                        Debug.LogError("Failed to read skinfile");
                    }
                }
            }
        }

        return LoadReplay(replay, prefab, skin, playerNode);
    }

    public static ReplayBike LoadFromStream(Stream stream, ReplayBike prefab, BikeSkin skin = null, PlayerBikeNode playerNode = null)
    {
        Replay replay = new Replay();
        if (!replay.LoadFromStream(stream))
        {
            return null;
        }

        return LoadReplay(replay, prefab, skin, playerNode);
    }

    public static ReplayBike LoadReplay(Replay replay, ReplayBike prefab, BikeSkin useSkin = null, PlayerBikeNode playerNode = null)
    {
        BikeSkin skin = replay.skin;

        ReplayBike bike = GameObject.Instantiate(prefab) as ReplayBike;
        bike.name = prefab.name;
        bike.voice = replay.voice;
        bike.replay = replay;
        // A skin given by the caller takes priority over the one in the replay.
        bike.bikeNode = new ReplayBikeNode(bike.transform, useSkin ?? skin, true, playerNode);
        // Connects replay events such as throttle and sounds to this bike.
        replay.eventPlayer.bike = bike;

        return bike;
    }

    /// <summary>
    /// Returns null when the replay cannot be loaded; otherwise it returns only the header's finish
    /// time and closes the replay.
    /// </summary>
    public static float? LoadFinishTimeFromZipFile(string zip, string replayFile)
    {
        var replay = new Replay();
        if (!replay.LoadFromZipFile(zip, replayFile)) return null;

        float finishTime = replay.opponentFinishTime;
        replay.CloseAllFiles();

        return finishTime;
    }

	public override bool isJumping
	{
		get
		{
			return false;
		}
	}
	
	public override bool isLanding
	{
		get
		{
			return false;
		}
	}

	protected override void Awake()
	{
		base.Awake();
		isReplay = true;
	}
	
	public void RestartFromBeginning()
	{
        replay.RestartFromBeginning();
        replayBikeNode.RestartFromBeginning();
        // Copies the reset replay state into the bike at once, without waiting for the next
        // LoadFrame.
        UpdateBikeState();
    }

	/// <summary>
	/// Loads the sprite data for current frame
	/// </summary>
	public void LoadFrame(float replayTime, bool reverse = false)
    {
        // Read before replay.LoadFrame, which rewrites middleFrame's flags, so the end of a crash
        // can be detected.
        bool wasCrashing = replay.middleFrame.flags.crashing;
        BikePhysFrame frame = replay.LoadFrame(replayTime, reverse);
        isOnLastFrame = replayTime >= replay.GetReplayTimeLength();
        if(wasCrashing && !frame.flags.crashing)
        {
            replayBikeNode.BikeReset();
			if (MonoSingleton<GameSystem>.hasInstance)
			{
				MonoSingleton<GameSystem>.instance.BikeResetInReplay(this);
			}
        }
        UpdateBikeState();
    }

    public void UpdateGraphics()
    {
        replayBikeNode.UpdateGraphics(replay.middleFrame);
    }

    public void UpdateReplay(float replayTime)
	{
		if (dust.enabled)
			dust.UpdateWithReplay(replay, Time.deltaTime);
        if (color.HasValue) {
            var c = color.Value;
            var replayLength = replay.GetReplayTimeLength();

            // Fades alpha to 0 over the last second. Example: length 20 and time 19.5 gives
            // Clamp01(0.5), halfway from the starting alpha to 0.
            var fade = Mathf.Lerp(color.Value.a, 0f, Mathf.Clamp01(replayTime - (replayLength - 1f)));
            c.a = fade;
            bikeNode.spriteMaterial.color = c;
            bikeShadow.GetComponent<Renderer>().sharedMaterial.color = c;
        }
    }

	private void UpdateBikeState()
	{
		riderPos = replay.riderPos;
		bikePos = replay.bikePos;
		bikeRotation = replay.middleFrame.frame.rot;

		riderVelocity = replay.riderVelocity;
        
		isThrottling = replay.middleFrame.flags.throttling;
		hasCrashed = replay.middleFrame.flags.crashing;

        bikeNode.rocketEnabled = replay.middleFrame.flags.usingRocket;
		
        if(engine)
        {
            if(MonoSingleton<GameSystem>.hasInstance)
            {
			    float cameraOffset = bikePos.x - MonoSingleton<GameSystem>.instance.bikeCamera.position.x;
                // Example: camera offsets up to 60 units give 1, 90 gives 0.5, and 120 or more
                // gives 0.
                float fromZero = 1f - (Mathf.Clamp(Mathf.Abs(cameraOffset) / 60f, 1f, 2f) - 1f);
			    
                // Offsets within 30 units give 0; 45 gives 0.5, -45 gives -0.5, and the value is
                // capped at plus or minus 0.8.
                float curveVariance = Mathf.Clamp(cameraOffset / 30f, -1.8f, 1.8f);
                if (curveVariance > 0f)
                    curveVariance = Mathf.Clamp(curveVariance - 1f, 0f, 1f);
                else
                    curveVariance = Mathf.Clamp(curveVariance + 1f, -1f, 0f);

                // On the last frame the engine is eased down by 2% per update instead of holding
                // the final recorded RPM and load.
                if (isOnLastFrame)
                    engine.UpdateEngineTo(engine.RPM * 0.98f, engine.load * 0.98f, fromZero, curveVariance);
                else
                    engine.UpdateEngineTo(replay.middleFrame.engine.rpm, replay.middleFrame.engine.load, fromZero, curveVariance);
            }
        }
        ShowLeftSide(hasCrashed);
	}

    public override BikeSprite this[BikePart part] {
        get { return replayBikeNode[part]; }
    }
}
