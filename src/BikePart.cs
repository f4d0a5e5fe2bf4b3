/*
 * Names the bike and rider parts, implicitly numbered from RightHand as 0 to LeftLeg as 15.
 */
using UnityEngine;

public enum BikePart
{
	RightHand,
	RightShoulder,
	RightFoot,
	RightLeg,
	Head,
	Body,
	FrontSuspensionCover,
	Bike,
	RearSuspension,
	FrontSuspension,
	RearWheel,
	FrontWheel,
	LeftHand,
	LeftShoulder,
	LeftFoot,
	LeftLeg
}
