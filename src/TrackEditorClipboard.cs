/// <summary>
/// Holds relative track heights for copy and paste, and survives scene loads.
/// </summary>
public class TrackEditorClipboard : MonoSingleton<TrackEditorClipboard> {
	public int[] clipboard;

	public bool hasStored {
		get {
			return clipboard != null && clipboard.Length > 0;
		}
	}

	protected override void Init() {
		base.Init();
		DontDestroyOnLoad(gameObject);
	}
}
