using System.IO;
using UnityEngine;

/// <summary>
/// The pieces of one recorded replay frame (BikePhysFrame, 81 bytes on file). Angles are radians.
/// Uncompressed parts take 12 bytes, limbs 3 (offset from the torso in 1/50 units and a byte angle),
/// wheels 11, flags 1, dust 1, engine 3 and arm 1.
/// </summary>
public struct ReplayBikePart
{
	const float limbUnits = 50f;

	public float x;
	public float y;
	public float rot;

	public void SetTransform(BikeSprite sprite)
	{
		if (sprite == null)
		{
			return;
		}
		Transform t = sprite.spriteTransform;
		x = t.localPosition.x;
		y = t.localPosition.y;
		rot = t.localEulerAngles.z * Mathf.Deg2Rad;
	}

	public void Interpolate(ReplayBikePart start, ReplayBikePart end, float t)
	{
		x = Mathf.Lerp(start.x, end.x, t);
		y = Mathf.Lerp(start.y, end.y, t);
		rot = ReplayAngle.Lerp(start.rot, end.rot, t);
	}

	public void SaveToFileUncompressed(BinaryWriter writer)
	{
		writer.Write(x);
		writer.Write(y);
		writer.Write(rot);
	}

	public void ReadFromFileUncompressed(BinaryReader reader)
	{
		x = reader.ReadSingle();
		y = reader.ReadSingle();
		rot = reader.ReadSingle();
	}

	public void SaveToFileCompressed(BinaryWriter writer, ReplayBikePart relativeTo)
	{
		writer.Write((sbyte)Mathf.Clamp(Mathf.RoundToInt((x - relativeTo.x) * limbUnits), -128, 127));
		writer.Write((sbyte)Mathf.Clamp(Mathf.RoundToInt((y - relativeTo.y) * limbUnits), -128, 127));
		writer.Write(ReplayAngle.ToByte(rot));
	}

	public void ReadFromFileCompressed(BinaryReader reader, ReplayBikePart relativeTo)
	{
		x = relativeTo.x + reader.ReadSByte() / limbUnits;
		y = relativeTo.y + reader.ReadSByte() / limbUnits;
		rot = ReplayAngle.FromByte(reader.ReadByte());
	}
}

/// <summary>
/// Wheel axle position, spin (rad/s, stored in 1/100) and the angle of the suspension arm that holds it.
/// </summary>
public struct ReplayWheel
{
	public float x;
	public float y;
	public float angVel;
	public float suspensionRot;

	public void SetTransform(BikeSprite wheel, BikeSprite suspension, float angVel)
	{
		if (wheel != null)
		{
			x = wheel.spriteTransform.localPosition.x;
			y = wheel.spriteTransform.localPosition.y;
		}
		if (suspension != null)
		{
			suspensionRot = suspension.spriteTransform.localEulerAngles.z * Mathf.Deg2Rad;
		}
		this.angVel = angVel;
	}

	public void Interpolate(ReplayWheel start, ReplayWheel end, float t)
	{
		x = Mathf.Lerp(start.x, end.x, t);
		y = Mathf.Lerp(start.y, end.y, t);
		angVel = Mathf.Lerp(start.angVel, end.angVel, t);
		suspensionRot = ReplayAngle.Lerp(start.suspensionRot, end.suspensionRot, t);
	}

	public void SaveToFile(BinaryWriter writer)
	{
		writer.Write(x);
		writer.Write(y);
		writer.Write((short)Mathf.Clamp(Mathf.RoundToInt(angVel * 100f), short.MinValue, short.MaxValue));
		writer.Write(ReplayAngle.ToByte(suspensionRot));
	}

	public void ReadFromFile(BinaryReader reader)
	{
		x = reader.ReadSingle();
		y = reader.ReadSingle();
		angVel = reader.ReadInt16() / 100f;
		suspensionRot = ReplayAngle.FromByte(reader.ReadByte());
	}
}

/// <summary>
/// One byte of state bits. Merge ORs them, so a short state between two played frames is kept.
/// </summary>
public struct ReplayFrameFlags
{
	public bool throttling;
	public bool crashing;
	public bool usingRocket;
	public bool rearWheelContact;
	public bool frontWheelContact;

	public void Clear()
	{
		throttling = crashing = usingRocket = rearWheelContact = frontWheelContact = false;
	}

	public void Merge(ReplayFrameFlags other)
	{
		throttling |= other.throttling;
		crashing |= other.crashing;
		usingRocket |= other.usingRocket;
		rearWheelContact |= other.rearWheelContact;
		frontWheelContact |= other.frontWheelContact;
	}

	public void SaveToFile(BinaryWriter writer)
	{
		writer.Write((byte)((throttling ? 1 : 0) | (crashing ? 2 : 0) | (usingRocket ? 4 : 0) | (rearWheelContact ? 8 : 0) | (frontWheelContact ? 16 : 0)));
	}

	public void ReadFromFile(BinaryReader reader)
	{
		int bits = reader.ReadByte();
		throttling = (bits & 1) != 0;
		crashing = (bits & 2) != 0;
		usingRocket = (bits & 4) != 0;
		rearWheelContact = (bits & 8) != 0;
		frontWheelContact = (bits & 16) != 0;
	}
}

/// <summary>
/// Dust strength 0..1, stored as a byte.
/// </summary>
public struct ReplayDust
{
	public float strength;

	public void Interpolate(ReplayDust start, ReplayDust end, float t)
	{
		strength = Mathf.Lerp(start.strength, end.strength, t);
	}

	public void SaveToFile(BinaryWriter writer)
	{
		writer.Write((byte)Mathf.RoundToInt(Mathf.Clamp01(strength) * 255f));
	}

	public void ReadFromFile(BinaryReader reader)
	{
		strength = reader.ReadByte() / 255f;
	}
}

/// <summary>
/// RPM as a ushort and load as a byte, each scaled into the header's min..max range.
/// </summary>
public struct ReplayEngine
{
	public float rpm;
	public float load;

	public void Interpolate(ReplayEngine start, ReplayEngine end, float t)
	{
		rpm = Mathf.Lerp(start.rpm, end.rpm, t);
		load = Mathf.Lerp(start.load, end.load, t);
	}

	public void SaveToFile(BinaryWriter writer, Replay.Header header)
	{
		writer.Write((ushort)Mathf.RoundToInt(Mathf.InverseLerp(header.minRPM, header.maxRPM, rpm) * ushort.MaxValue));
		writer.Write((byte)Mathf.RoundToInt(Mathf.InverseLerp(header.minLoad, header.maxLoad, load) * 255f));
	}

	public void ReadFromFile(BinaryReader reader, Replay.Header header)
	{
		rpm = Mathf.Lerp(header.minRPM, header.maxRPM, reader.ReadUInt16() / (float)ushort.MaxValue);
		load = Mathf.Lerp(header.minLoad, header.maxLoad, reader.ReadByte() / 255f);
	}
}

/// <summary>
/// Stretch of the upper arm sprite, 0..2.55 in 1/100 steps.
/// </summary>
public struct ReplayArm
{
	public float upperArmScale;

	public void Interpolate(ReplayArm start, ReplayArm end, float t)
	{
		upperArmScale = Mathf.Lerp(start.upperArmScale, end.upperArmScale, t);
	}

	public void SaveToFile(BinaryWriter writer)
	{
		writer.Write((byte)Mathf.Clamp(Mathf.RoundToInt(upperArmScale * 100f), 0, 255));
	}

	public void ReadFromFile(BinaryReader reader)
	{
		upperArmScale = reader.ReadByte() / 100f;
	}
}

static class ReplayAngle
{
	public static byte ToByte(float rad)
	{
		return (byte)(Mathf.RoundToInt(Mathf.Repeat(rad, 2f * Mathf.PI) / (2f * Mathf.PI) * 256f) & 255);
	}

	public static float FromByte(byte b)
	{
		return b / 256f * 2f * Mathf.PI;
	}

	/// <summary>
	/// Turns the short way round, so 350 to 10 degrees passes through 0.
	/// </summary>
	public static float Lerp(float a, float b, float t)
	{
		return a + Mathf.DeltaAngle(a * Mathf.Rad2Deg, b * Mathf.Rad2Deg) * Mathf.Deg2Rad * t;
	}
}
