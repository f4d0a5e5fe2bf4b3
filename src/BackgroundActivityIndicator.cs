using UnityEngine;

/// <summary>A small spinner for work going on in the background; it turns while shown.</summary>
public class BackgroundActivityIndicator : MonoBehaviour
{
	[SerializeField]
	private Transform spinner;
	[SerializeField]
	private float degreesPerSecond = 360f;

	public void Show(bool show)
	{
		gameObject.SetActive(show);
	}

	private void Update()
	{
		if (spinner != null)
		{
			spinner.localRotation = spinner.localRotation * Quaternion.Euler(0f, 0f, -degreesPerSecond * Time.deltaTime);
		}
	}
}
