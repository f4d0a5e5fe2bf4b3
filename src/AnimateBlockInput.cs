/*
 * Turns off menu input while an animation plays, and turns it back on afterwards only if it was on
 * when blocking began.
 */
using UnityEngine;

public class AnimateBlockInput : MonoBehaviour
{
	bool state;

	public void BlockInput()
	{
		state = MonoSingleton<MenuSystem>.instance.inputEnabled;
		MonoSingleton<MenuSystem>.instance.inputEnabled = false;
	}

	public void UnblockInput()
	{
		if (state)
			MonoSingleton<MenuSystem>.instance.inputEnabled = true;
	}
}
