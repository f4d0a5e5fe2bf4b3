/*
 * Turns presses and releases of an on-screen button into input flags on an InputController, chosen
 * by the button's Type. With no GameSystem singleton present, it only logs the button name and
 * pressed state. On press, each type sets its flag to true, and the lean types set lean.x to -1 or
 * 1. On release the flags are cleared again, except Pause and Restart, which have no release case
 * and so stay set.
 */
using static Controls;
using UnityEngine;

public class HUDButton : MonoBehaviour
{
	[SerializeField]
	public Type type;

	[System.Serializable]
	public enum Type
	{
		Accelerate = 65,

		Idle = 73,

		Brake = 66,

		LeanLeft = 76,

		LeanRight = 82,

		Pause = 80,

		Restart = 69,

		Rocket = 84,

		Go = 79,

		Share = 83
	}

	public void OnButtonPress(bool pressed, InputController touchController)
	{
		// Without a GameSystem instance the controller is left untouched and the press is only
		// logged.
		if (!MonoSingleton<GameSystem>.hasInstance)
		{
			Debug.Log(System.Enum.GetName(typeof(Type), type) + ": " + pressed);
			return;
		}
		if (pressed)
		{
			switch (type)
			{
			case Type.Accelerate:
				touchController.throttle = true;
				break;
			case Type.Idle:
				touchController.idle = true;
				break;
			case Type.Rocket:
				touchController.powerup = true;
				break;
			case Type.Brake:
				touchController.brake = true;
				break;
			case Type.Pause:
				touchController.pause = true;
				break;
			case Type.LeanLeft:
				touchController.lean.x = -1f;
				break;
			case Type.LeanRight:
				touchController.lean.x = 1f;
				break;
			case Type.Restart:
				touchController.restart = true;
				break;
			case Type.Go:
				touchController.go = true;
				break;
			case Type.Share:
				touchController.share = true;
				break;
			}
			return;
		}
		switch (type)
		{
		case Type.Accelerate:
			touchController.throttle = false;
			break;
		case Type.Idle:
			touchController.idle = false;
			break;
		case Type.Rocket:
			touchController.powerup = false;
			break;
		case Type.Brake:
			touchController.brake = false;
			break;
		case Type.LeanLeft:
		case Type.LeanRight:
			// A lean is cleared only if it still points this button's way. For example, press
			// left, then press right (lean.x = 1), then release left: lean.x stays 1.
			if (type == Type.LeanLeft && touchController.lean.x < 0f || type == Type.LeanRight && touchController.lean.x > 0f)
			{
				touchController.lean.x = 0f;
			}
			break;
		case Type.Go:
			touchController.go = false;
			break;
		case Type.Share:
			touchController.share = false;
			break;
		}
	}
}
