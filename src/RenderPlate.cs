using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Renders a number plate overlay into a temporary render texture, then copies it into a Texture2D
/// once a render has happened and delayFrames updates have passed.
/// </summary>
public class RenderPlate : MonoBehaviour {

	public const int delayFrames = 2;
	/// <summary>
	/// Every overlay still alive, in creation order. The index sets the world x offset, so cameras
	/// of different plates never overlap.
	/// </summary>
	public static List<RenderPlate> activeRenderings = new List<RenderPlate>();
	const int renderTextureSize = 128;
	/// <summary>
	/// True after delayFrames Update calls that each saw a completed render. With delayFrames = 2,
	/// at least two post renders have passed.
	/// </summary>
	public bool isReady { get { return framesFromCreation >= delayFrames; } }

	Camera camera;
	UIPanel panel;
	RenderState state;

	public Texture2D texture;
	public RenderTexture renderTarget;

	[SerializeField] UILabel label;
	[SerializeField] UISprite sprite;
	[SerializeField] UITexture emoji;

	int framesFromCreation = 0;

	//FRAME TIME WARNING: Runs at a time denoted by script processing order settings
	void Update () {
		// Counts a frame only after RenderState saw a post render, then arms the next check. So
		// each counted frame matches one real render.
		if(panel != null && state.hasRendered && !isReady) {
			++framesFromCreation;
			state.StartCheck ();
		}
	}

	//========== Overlays ==========

	// Create a modified UIPanel With UIWidgets
	/* First define the widgets, then call the creator method so it can put
	 * all widgets inside a panel and trigger the render texture to be filled */

	public void CreateOverlay (string text, float angle, float scale) {

		bool ace = (text == "[ACE]");
		bool rand = (text == "[RAND]");
		bool emojiRender = (text.StartsWith("[EMOJI]"));
		// Any text other than the tags that still has characters left after trimming digits from
		// both ends is blanked. "23" stays, "A1" becomes empty.
		if(!ace && !rand && !emojiRender && !string.IsNullOrEmpty(text.Trim("0123456789".ToCharArray()))) {
			text = string.Empty;
		}

		// Components are found lazily, so CreateOverlay can be called before or after Start.
		if(!state) {
			state = GetComponentInChildren<RenderState> ();
			state.StartCheck ();
		}

		if(!camera) {
			camera = GetComponentInChildren<Camera> ();
		}

		if(!panel) {
			panel = GetComponentInChildren<UIPanel> ();
		}

		Quaternion rotation = Quaternion.Euler(new Vector3(0, 0, angle));

		if(ace) {
			label.gameObject.SetActive(false);
			emoji.gameObject.SetActive(false);
			Vector3 position = sprite.transform.localPosition;
			sprite.transform.localPosition = position;
			sprite.transform.rotation = rotation;
		}
		else if(emojiRender) {
			string name = text.Remove(0, "[EMOJI]".Length);
			emoji.mainTexture = GameResources.LoadTexture("Emojis/" + name);
			label.gameObject.SetActive(false);
			sprite.gameObject.SetActive(false);
			Vector3 position = emoji.transform.localPosition;
			emoji.transform.localPosition = position;
			emoji.transform.rotation = rotation;
		}
		else {

			sprite.gameObject.SetActive(false);
			emoji.gameObject.SetActive(false);

			if(rand) {
				// Random.Range with ints excludes the upper bound, so the number is 1 to 999.
				label.text = "" + Random.Range(1, 1000);
			}
			else {
				label.text = (text ?? string.Empty);
			}


			Vector3 position = label.transform.localPosition;
			label.transform.localPosition = position;
			label.transform.rotation = rotation;

		}

		//Scale the panel based on the platform texture scale
		float size = Platform.textureScale * scale;
		panel.transform.localScale = new Vector3(size, size, size);
		panel.Refresh();

		//Needs to be big enough to support big image ranges
		int textureSize = 128;
		int depthEnough = 1;
		// A temporary target, released in GetOverlay. If GetOverlay is never called, it stays held
		// until the pool frees it.
		renderTarget = RenderTexture.GetTemporary (textureSize, textureSize, 16, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear, depthEnough);


		camera.targetTexture = renderTarget;
		camera.aspect = 1;

		activeRenderings.Add (this);
		// New overlays always go last, so their index is Count - 1.
		UpdateRenderingPosition (activeRenderings.Count - 1);
	}

	//Reads the rendered overlay into a texture and releases the render target
	Texture2D GetOverlay () {
		//See http://wiki.unity3d.com/index.php?title=CameraSnapshot
		RenderTexture rt = camera.targetTexture;

		// Reads the target after making it active, then restores the previous active texture.
		// Other rendering this frame keeps its target.
		Texture2D screenShot = new Texture2D (rt.width, rt.height, TextureFormat.ARGB32, false);
		RenderTexture previous = RenderTexture.active;

		RenderTexture.active = rt;
		screenShot.ReadPixels (new Rect (0,0,rt.width, rt.height), 0, 0);
		screenShot.Apply (false);
		RenderTexture.active = previous;

		RenderTexture.ReleaseTemporary(rt);

		texture = screenShot;
		return texture;
	}

	//If the texture is ready by post render and time check this will return the texture
	//otherwise it will return null
	public Texture2D GetTextureIfReady () {
		// Each call to GetOverlay builds a new Texture2D and releases the render target, so it
		// should be called once per overlay.
		return isReady ? GetOverlay () : null;
	}

	//==========

	static void UpdateRenderingPosition (int index) {
		// Spacing equals renderTextureSize (128), so index 3 sits at x = 384.
		activeRenderings [index].transform.position = new Vector2(index * renderTextureSize, 0);
	}

	void OnDestroy () {
		// Removing a plate shifts later indices down, so every remaining plate is placed again.
		activeRenderings.Remove (this);
		for(int i = 0; i < activeRenderings.Count; ++i) {
			UpdateRenderingPosition (i);
		}
	}

}
