/*
 * Holds one replay snapshot of a bike and rider: body and limb transforms, wheels with suspension
 * and spin, state flags, dust strength, engine values and an arm scale. UpdateFromBike records the
 * snapshot from a live PlayerBike, Interpolate blends two recorded snapshots into this one for
 * playback, and SaveToFile and ReadFromFile move it through a binary stream. The write and read
 * methods visit the fields in the same fixed order. The limbs are stored relative to the torso, so
 * the torso must be written and read before them.
 */
using System.IO;
using UnityEngine;

public class BikePhysFrame
{
	public void UpdateFromBike(PlayerBike bike, float replayTime)
	{
		PlayerBikeNode bikeNode = bike.playerBikeNode;
		frame.SetTransform(bikeNode.GetSprite(BikePart.Bike));
		torso.SetTransform(bikeNode.GetSprite(BikePart.Body));
		float rearAngVel, frontAngVel;
		// At a replay time of zero or less, both wheel spins are recorded as zero, so that frame
		// carries no wheel rotation. Later frames take the live angular velocities.
		if (replayTime <= 0f)
		{
			rearAngVel = 0;
			frontAngVel = 0;
		}
		else
		{
			rearAngVel = bike.rearWheel.angVel;
			frontAngVel = bike.frontWheel.angVel;
		}
		// Uses the front suspension sprite when GetSprite returns one. When it returns null, the
		// suspension cover sprite takes its place and is paired with the front wheel instead.
		var frontSuspension = bikeNode.GetSprite(BikePart.FrontSuspension) ?? bikeNode.GetSprite(BikePart.FrontSuspensionCover);
		rearWheel.SetTransform(bikeNode.GetSprite(BikePart.RearWheel), bikeNode.GetSprite(BikePart.RearSuspension), rearAngVel);
		frontWheel.SetTransform(bikeNode.GetSprite(BikePart.FrontWheel), frontSuspension, frontAngVel);
		leftLowerArm.SetTransform(bikeNode.GetSprite(BikePart.LeftHand));
		leftUpperArm.SetTransform(bikeNode.GetSprite(BikePart.LeftShoulder));
		leftCalf.SetTransform(bikeNode.GetSprite(BikePart.LeftFoot));
		leftThigh.SetTransform(bikeNode.GetSprite(BikePart.LeftLeg));
		rightLowerArm.SetTransform(bikeNode.GetSprite(BikePart.RightHand));
		rightUpperArm.SetTransform(bikeNode.GetSprite(BikePart.RightShoulder));
		rightCalf.SetTransform(bikeNode.GetSprite(BikePart.RightFoot));
		rightThigh.SetTransform(bikeNode.GetSprite(BikePart.RightLeg));
		// Only the right arm's upper-arm scale is read from the bike node and recorded here.
		arm.upperArmScale = bikeNode.rightArm.upperArmScale;

		flags.throttling = bike.isThrottling;
		flags.crashing = bike.hasCrashed;
		flags.usingRocket = bike.bikeNode.rocketEnabled;

		rearDust.strength = bike.dust.rearWheelStrength;
		frontDust.strength = bike.dust.frontWheelStrength;

		engine.rpm = bike.engine.RPM;
		engine.load = bike.engine.load;

		// Stored so Interpolate can blend the time between two frames the same way it blends the
		// transforms.
		timeSinceStart = replayTime;
	}

	public void Interpolate(BikePhysFrame start, BikePhysFrame end, float t)
	{
		// With t forced to 1, every part takes the end frame's values exactly, including dust,
		// engine and arm.
		if (start.flags.crashing && !end.flags.crashing)
		{
			// avoid single frame hiccup when the ragdoll state changes
			t = 1.0f;
		}
		frontWheel.Interpolate(start.frontWheel, end.frontWheel, t);
		rearWheel.Interpolate(start.rearWheel, end.rearWheel, t);
		frame.Interpolate(start.frame, end.frame, t);
		torso.Interpolate(start.torso, end.torso, t);

		leftLowerArm.Interpolate(start.leftLowerArm, end.leftLowerArm, t);
		leftUpperArm.Interpolate(start.leftUpperArm, end.leftUpperArm, t);
		leftCalf.Interpolate(start.leftCalf, end.leftCalf, t);
		leftThigh.Interpolate(start.leftThigh, end.leftThigh, t);
		rightLowerArm.Interpolate(start.rightLowerArm, end.rightLowerArm, t);
		rightUpperArm.Interpolate(start.rightUpperArm, end.rightUpperArm, t);
		rightCalf.Interpolate(start.rightCalf, end.rightCalf, t);
		rightThigh.Interpolate(start.rightThigh, end.rightThigh, t);

		// Linear blend. For example, start 2.0, end 2.5 and t 0.4 give 2.0 + 0.5 × 0.4 = 2.2.
		timeSinceStart = start.timeSinceStart + (end.timeSinceStart - start.timeSinceStart) * t;
		frontDust.Interpolate(start.frontDust, end.frontDust, t);
		rearDust.Interpolate(start.rearDust, end.rearDust, t);

		engine.Interpolate(start.engine, end.engine, t);
		arm.Interpolate(start.arm, end.arm, t);
	}

	public void SaveToFile(BinaryWriter writer, Replay.Header header)
	{
		// The field order here defines the file layout. ReadFromFile must read in exactly this
		// order, or every later value is taken from the wrong bytes. The engine is the only part
		// that receives the header.
		writer.Write(timeSinceStart);
		this.frame.SaveToFileUncompressed(writer);
		this.torso.SaveToFileUncompressed(writer);
		flags.SaveToFile(writer);
		frontWheel.SaveToFile(writer);
		rearWheel.SaveToFile(writer);
		// Each limb is compressed against the torso written just above. That is why the torso goes
		// out uncompressed and before any limb.
		leftLowerArm.SaveToFileCompressed(writer, torso);
		leftUpperArm.SaveToFileCompressed(writer, torso);
		leftCalf.SaveToFileCompressed(writer, torso);
		leftThigh.SaveToFileCompressed(writer, torso);
		rightLowerArm.SaveToFileCompressed(writer, torso);
		rightUpperArm.SaveToFileCompressed(writer, torso);
		rightCalf.SaveToFileCompressed(writer, torso);
		rightThigh.SaveToFileCompressed(writer, torso);
		frontDust.SaveToFile(writer);
		rearDust.SaveToFile(writer);
		engine.SaveToFile(writer, header);
		arm.SaveToFile(writer);
	}

	public void ReadFromFile(BinaryReader reader, Replay.Header header)
	{
		// Mirrors SaveToFile step for step and overwrites every field of this frame.
		timeSinceStart = reader.ReadSingle();
		frame.ReadFromFileUncompressed(reader);
		torso.ReadFromFileUncompressed(reader);
		flags.ReadFromFile(reader);
		frontWheel.ReadFromFile(reader);
		rearWheel.ReadFromFile(reader);
		// Limb decoding uses the torso read a few steps earlier, so the torso read must stay ahead
		// of these limb reads.
		leftLowerArm.ReadFromFileCompressed(reader, torso);
		leftUpperArm.ReadFromFileCompressed(reader, torso);
		leftCalf.ReadFromFileCompressed(reader, torso);
		leftThigh.ReadFromFileCompressed(reader, torso);
		rightLowerArm.ReadFromFileCompressed(reader, torso);
		rightUpperArm.ReadFromFileCompressed(reader, torso);
		rightCalf.ReadFromFileCompressed(reader, torso);
		rightThigh.ReadFromFileCompressed(reader, torso);
		frontDust.ReadFromFile(reader);
		rearDust.ReadFromFile(reader);
		engine.ReadFromFile(reader, header);
		arm.ReadFromFile(reader);
	}

	public const int StorageSize = 81;

	public float timeSinceStart;
	public ReplayBikePart frame;
	public ReplayBikePart torso;
	public ReplayFrameFlags flags;
	public ReplayWheel frontWheel;
	public ReplayWheel rearWheel;
	public ReplayBikePart leftLowerArm;
	public ReplayBikePart leftUpperArm;
	public ReplayBikePart leftCalf;
	public ReplayBikePart leftThigh;
	public ReplayBikePart rightLowerArm;
	public ReplayBikePart rightUpperArm;
	public ReplayBikePart rightCalf;
	public ReplayBikePart rightThigh;
	public ReplayDust frontDust;
	public ReplayDust rearDust;
	public ReplayEngine engine;
	public ReplayArm arm;
}
