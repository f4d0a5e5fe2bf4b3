/*
 * Abstracts mouse button up and down queries by button id, and the pointer position as a Vector3.
 */
using Swrve.Device;
using UnityEngine;

namespace Swrve.Input
{
	public interface IInputManager
	{
		bool GetMouseButtonUp(int buttonId);
		bool GetMouseButtonDown(int buttonId);
		Vector3 GetMousePosition();
	}
}
