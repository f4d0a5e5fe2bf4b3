using System.IO;
using UnityEngine;

/// <summary>
/// Records the player's run into a replay file that Replay reads: the header (written again with
/// the final counts and offsets on close), the frames, the skin as a JSON string and the events.
/// Restart starts a new recording in the same file, reopening it after a close or a delete.
/// </summary>
public class ReplayRecorder
{
	/// <summary>Frames are written at most this often; playback interpolates between them.</summary>
	private const float frameInterval = 1f / 30f;

	private readonly PlayerBike bike;
	private readonly BikeSkin skin;
	private readonly Replay.Header header = new Replay.Header();
	private readonly BikePhysFrame frame = new BikePhysFrame();
	private readonly ReplayEventList events = new ReplayEventList(0);
	private FileStream file;
	private BinaryWriter writer;
	private float lastFrameTime;

	public string filepath { get; private set; }
	public float finishTime { get; set; }
	public bool isWriteFileOpen { get { return writer != null; } }

	public ReplayRecorder(PlayerBike bike, BikeSkin skin)
	{
		this.bike = bike;
		this.skin = skin;
		header.minRPM = Engine.minRPM;
		header.maxRPM = Engine.maxRPM;
		header.minLoad = 0f;
		header.maxLoad = 1f;
	}

	public void OpenFileForWriting(string trackFilename, byte trackVersion)
	{
		header.trackFilename = trackFilename ?? string.Empty;
		header.trackVersion = trackVersion;
		Restart();
	}

	/// <summary>
	/// Drops what was recorded so far and starts again with an empty file.
	/// </summary>
	public void Restart()
	{
		CloseStream();
		if (filepath == null || !File.Exists(filepath))
		{
			filepath = Paths.CreateTempFile();
		}
		file = new FileStream(filepath, FileMode.Create, FileAccess.Write);
		writer = new BinaryWriter(file);
		header.bikeClass = (byte)Mathf.Clamp(bike.bikeClass, 0, 255);
		header.voice = (byte)bike.voice;
		header.numberOfFrames = 0;
		header.numberOfEvents = 0;
		finishTime = 0f;
		events.Clear();
		lastFrameTime = float.NegativeInfinity;
		WriteHeader();
		header.startPositionFrames = file.Position;
	}

	public void SaveFrame(float replayTime, float dt)
	{
		if (!isWriteFileOpen || (header.numberOfFrames > 0 && replayTime < lastFrameTime + frameInterval - dt * 0.5f))
		{
			return;
		}
		lastFrameTime = replayTime;
		frame.UpdateFromBike(bike, replayTime);
		frame.flags.rearWheelContact = bike.rearWheel.inContact;
		frame.flags.frontWheelContact = bike.frontWheel.inContact;
		frame.SaveToFile(writer, header);
		header.numberOfFrames++;
	}

	/// <summary>
	/// Events are stamped with the time of the last written frame, so they play with that frame.
	/// </summary>
	public void AddEvent(ReplayEventType type)
	{
		if (isWriteFileOpen)
		{
			events.Add(new ReplayEvent(type, Mathf.Max(0f, lastFrameTime)));
		}
	}

	/// <summary>
	/// Finishes the file: skin and events follow the frames, and the header is rewritten in place.
	/// </summary>
	public void CloseAllFiles()
	{
		if (!isWriteFileOpen)
		{
			return;
		}
		header.finishTime = finishTime;
		header.startPositionSkin = file.Position;
		writer.Write(JSON.Serialize(skin != null ? skin.ToDictionary() : new System.Collections.Generic.Dictionary<string, object>()));
		header.startPositionEvents = file.Position;
		header.numberOfEvents = events.Count;
		events.SaveToFile(writer);
		file.Seek(0, SeekOrigin.Begin);
		WriteHeader();
		CloseStream();
	}

	public void DeleteFile()
	{
		CloseStream();
		Paths.DeleteSafely(filepath);
		filepath = null;
	}

	/// <summary>
	/// Same fields and order as Replay.ReadHeader. Its size never changes while recording, so the
	/// rewrite on close leaves the frames where they are.
	/// </summary>
	private void WriteHeader()
	{
		writer.Write(Replay.Header.ReplayMagicNumber);
		writer.Write(Replay.Header.ReplayVersionNumber);
		writer.Write(header.finishTime);
		writer.Write(header.numberOfFrames);
		writer.Write(header.numberOfEvents);
		writer.Write(header.startPositionSkin);
		writer.Write(header.startPositionFrames);
		writer.Write(header.startPositionEvents);
		writer.Write(header.trackFilename);
		writer.Write(header.trackVersion);
		writer.Write(header.bikeClass);
		writer.Write(header.minRPM);
		writer.Write(header.maxRPM);
		writer.Write(header.minLoad);
		writer.Write(header.maxLoad);
		writer.Write(header.voice);
	}

	private void CloseStream()
	{
		if (writer != null)
		{
			writer.Flush();
			writer.Dispose();
			writer = null;
			file = null;
		}
	}
}
