// Stand-in for the Gametel gamepad plugin: its buttons read as the engine's joystick buttons, set by the host through Input.
using UnityEngine;

public static class Gametel
{
	const int JoystickButton0 = 330; // KeyCode.JoystickButton0

	public static bool GetKey(int button)
	{
		return Input.GetKey((KeyCode)(JoystickButton0 + button));
	}

	public static bool GetKeyUp(int button)
	{
		return Input.GetKeyUp((KeyCode)(JoystickButton0 + button));
	}
}
