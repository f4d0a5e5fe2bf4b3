using System.IO;
using UnityEngine;

/// <summary>
/// A still pose of bike and rider for the menus: one replay frame (BikePhysFrame format) read
/// from a .data file.
/// </summary>
public class BikePose
{
	public readonly BikePhysFrame frame = new BikePhysFrame();

	/// <summary>
	/// A missing or short file leaves the pose at rest and is logged.
	/// </summary>
	public void ReadFromFile(string path)
	{
		try
		{
			using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
			{
				frame.ReadFromFile(reader, Header());
			}
		}
		catch (System.Exception e)
		{
			Debug.LogWarning("Can't read bike pose " + path + ": " + e.Message);
		}
	}

	/// <summary>
	/// The engine range a pose file is written with.
	/// </summary>
	public static Replay.Header Header()
	{
		return new Replay.Header { minRPM = Engine.minRPM, maxRPM = Engine.maxRPM, minLoad = 0f, maxLoad = 1f };
	}

	/// <summary>
	/// Moves every part so the bike frame sits at (x, y).
	/// </summary>
	public void CenterBikeAt(float x, float y)
	{
		float dx = x - frame.frame.x, dy = y - frame.frame.y;
		Move(ref frame.frame, dx, dy);
		Move(ref frame.torso, dx, dy);
		Move(ref frame.leftLowerArm, dx, dy);
		Move(ref frame.leftUpperArm, dx, dy);
		Move(ref frame.leftCalf, dx, dy);
		Move(ref frame.leftThigh, dx, dy);
		Move(ref frame.rightLowerArm, dx, dy);
		Move(ref frame.rightUpperArm, dx, dy);
		Move(ref frame.rightCalf, dx, dy);
		Move(ref frame.rightThigh, dx, dy);
		frame.rearWheel.x += dx;
		frame.rearWheel.y += dy;
		frame.frontWheel.x += dx;
		frame.frontWheel.y += dy;
	}

	private static void Move(ref ReplayBikePart part, float dx, float dy)
	{
		part.x += dx;
		part.y += dy;
	}
}
