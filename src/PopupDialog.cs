/// <summary>A dialog popup; instance is the one open now (null when none is).</summary>
public class PopupDialog : Popup
{
	public static PopupDialog instance { get; private set; }

	private void Awake()
	{
		instance = this;
	}

	private void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}
	}
}
