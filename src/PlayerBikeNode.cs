using UnityEngine;

/// <summary>
/// The player's bike node: after every physics step the parts are posed from the particles
/// (see PlayerBike), through the same frame the replays are drawn from.
/// </summary>
public class PlayerBikeNode : ReplayBikeNode
{
	/// <summary>Shoulder to elbow in the rider's rest pose.</summary>
	private const float upperArmLength = 0.388f;

	/// <summary>The pose of the last physics step.</summary>
	public readonly BikePhysFrame frame = new BikePhysFrame();

	public PlayerBikeNode(Transform parent, BikeSkin skin) : base(parent, skin, true)
	{
	}

	/// <summary>
	/// Particles 0/1 wheels, 2 swingarm pivot, 3 steering head, 5 hip, 6 shoulder, 8/9 right
	/// elbow/hand, 10/11 right knee/foot, 12..15 the same on the left. Limbs sit between their two
	/// joints; the bike frame between the wheels; the torso between hip and shoulder.
	/// </summary>
	public void SetFromParticles(float[] p, float rearWheelAngVel, float frontWheelAngVel)
	{
		Segment(ref frame.frame, p, 0, 1);
		Segment(ref frame.torso, p, 5, 6);
		Segment(ref frame.rightUpperArm, p, 6, 8);
		Segment(ref frame.rightLowerArm, p, 8, 9);
		Segment(ref frame.rightThigh, p, 5, 10);
		Segment(ref frame.rightCalf, p, 10, 11);
		Segment(ref frame.leftUpperArm, p, 6, 12);
		Segment(ref frame.leftLowerArm, p, 12, 13);
		Segment(ref frame.leftThigh, p, 5, 14);
		Segment(ref frame.leftCalf, p, 14, 15);
		Wheel(ref frame.rearWheel, p, 0, 2, rearWheelAngVel);
		Wheel(ref frame.frontWheel, p, 1, 3, frontWheelAngVel);
		frame.arm.upperArmScale = new Vector2(p[24] - p[18], p[25] - p[19]).magnitude / upperArmLength;
		Pose(frame);
	}

	private static void Segment(ref ReplayBikePart part, float[] p, int a, int b)
	{
		part.x = (p[a * 3] + p[b * 3]) * 0.5f;
		part.y = (p[a * 3 + 1] + p[b * 3 + 1]) * 0.5f;
		part.rot = Mathf.Atan2(p[b * 3 + 1] - p[a * 3 + 1], p[b * 3] - p[a * 3]);
	}

	private static void Wheel(ref ReplayWheel wheel, float[] p, int axle, int mount, float angVel)
	{
		wheel.x = p[axle * 3];
		wheel.y = p[axle * 3 + 1];
		wheel.angVel = angVel;
		wheel.suspensionRot = Mathf.Atan2(p[mount * 3 + 1] - wheel.y, p[mount * 3] - wheel.x);
	}
}
