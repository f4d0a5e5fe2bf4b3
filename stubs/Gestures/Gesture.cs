// Stand-in for the touch gesture detector's static events (drag, pinch, touch); the host raises them by invoking the fields.
using System;
using UnityEngine;

public struct DragInfo
{
	public Vector2 pos;
	public Vector2 delta;
	public bool isFlick;
}

public struct PinchInfo
{
	public float magnitude;
}

public static class Gesture
{
	public static Action<DragInfo> onDraggingStartE;
	public static Action<DragInfo> onDraggingE;
	public static Action<DragInfo> onDraggingEndE;
	public static Action<PinchInfo> onPinchE;
	public static Action<Vector2> onTouchDownE;
	public static Action<Vector2> onTouchE;
	public static Action<Vector2> onTouchUpE;
}
