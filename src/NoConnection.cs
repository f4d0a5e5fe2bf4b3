using UnityEngine;

/// <summary>The "no connection" notice of the online menus: on when shown, off when hidden.</summary>
public class NoConnection : MonoBehaviour
{
	public bool isVisible
	{
		get { return gameObject.activeSelf; }
	}

	public void Show()
	{
		gameObject.SetActive(true);
	}

	public void Hide()
	{
		gameObject.SetActive(false);
	}
}
