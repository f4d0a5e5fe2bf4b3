/*
 * Kinds of replay event, with explicit values from None at 0 to StartsRocket at 11.
 */
using UnityEngine;

public enum ReplayEventType
{
	None = 0,
	Jump = 1,
	BodyTorsoHit = 2,
	RiderArgh = 3,
	BikeImpact = 4,
	WheelCrunch = 5,
	Backflip = 6,
	Frontflip = 7,
	BackflipFailed = 8,
	FrontflipFailed = 9,
	BodyLimbHit = 10,
	StartsRocket = 11
}
