/*
 * Enums for a message button's action kind and for the orientations a format supports.
 */
namespace Swrve.Messaging
{
	public enum SwrveActionType
	{
		Install = 0,
		Dismiss = 1,
		Custom = 2
	}

	public enum SwrveOrientation
	{
		Portrait = 0,
		Landscape = 1,
		Both = 2
	}
}
