/*
 * Shows a track in a preview scene where the user pans and zooms the camera and handles annotation
 * signs. PreviewTrack loads the scene and then calls LoadTrack, which builds the track mesh,
 * places the camera, adds a tiled background, loads the saved signs and finally sets trackLoaded
 * so Update starts running. Gesture handlers subscribed in OnEnable only write dragDiff, zoomSpeed
 * and touch flags; Update applies them each frame, clamps the camera to the drive area and decays
 * the motion.
 */
using System;
using System.IO;
using UnityEngine;
using System.Linq;
using CameraExtensionMethods;

public class TrackPreview : MonoBehaviour
{
	// Variables
	private bool trackLoaded;
	[SerializeField] private Annotations annotations;
	/// <summary>
	/// Set when a press lands on an annotation sign; while set, drags move the selected object
	/// instead of the camera, until the drag or touch ends.
	/// </summary>
	private bool startedOnSign;
	private float selectedObjectTime;
	private Annotations.AnnotationType currentSignType = Annotations.AnnotationType.Green;
	private GameObject m_currentObject;
	/// <summary>
	/// Switching away from a selected object restarts the pulse timing in selectedObjectTime;
	/// selecting from no selection first resets the new object's scale to one.
	/// </summary>
	private GameObject currentObject
	{
		get { return m_currentObject;}
		set 
		{
			if(m_currentObject != value)
			{
				if(m_currentObject != null)
				{
					selectedObjectTime = Time.realtimeSinceStartup;
				}
				else
				{
					value.transform.localScale = Vector3.one;
				}
				m_currentObject = value;
			}
		}
	}
	Vector3 cameraOffset = new Vector3(0, 50, -190);
	Vector3 dragDiff;
	float zoomSpeedModifier = 0.05f;
	float dragDrag = 0.1f;
	float zoomSpeed;
	[SerializeField] TrackLayer trackLayer;
	[SerializeField] Camera camera;
	[SerializeField] Camera menuCamera;
	Plane plane = new Plane(new Vector3(0,0,1), new Vector3(0,0,0));
	TrackMesh trackMesh;
	TrackDescriptor descriptor;
	bool isZoom;
	bool isDraging;
	bool isFlicking;
	Vector3 lastDiff;
	bool touchedMenu;
	bool touchCanceled;
	
	public void Save()
	{
		annotations.SaveAnnotations(descriptor);
	}
	
	
	public TrackDescriptor LoadTrackDescriptor()
	{
		// Get debug descriptor
		string trackName = DebugSettings.instance.startTrack;

		TrackDescriptor descriptor = null;
		// Select random track
		if(string.IsNullOrEmpty(trackName) || trackName == "random")
		{
			// An empty name or "random" picks a random division and a random track in it; the
			// search below then finds that same filename again.
			int i = UnityEngine.Random.Range(0, Divisions.instance.divisions.Count);
			DivisionDescriptor d = Divisions.instance.divisions[i];
			int j = UnityEngine.Random.Range(0, d.tracks.Count);
			descriptor = d.tracks[j];
			trackName = descriptor.filename;
		}

		// Get descriptor
		foreach(DivisionDescriptor division in Divisions.instance.divisions)
		{
			foreach(TrackDescriptor desc in division.tracks)
			{
				if(desc.filename == trackName)
				{
					descriptor = desc;
					break;
				}
			}
		}

		if(descriptor == null)
		{
			Debug.LogError("No track found");
		}

		return descriptor;
	}
	
	private MutableDictionary LoadEnvironmentInfo(TrackDescriptor trackDesc)
	{
		string env = DebugSettings.instance.environment;
		// A debug environment other than "default" is written into the descriptor itself, so later
		// uses of that descriptor see it too.
		if(!String.IsNullOrEmpty(env) && env != "default")
		{
			trackDesc.environment = env;
		}

		MutableDictionary dictionary;
		try
		{
			dictionary = new MutableDictionary(Paths.AppContentDataPath + "/Environments/" + trackDesc.environment + ".json");
		}
		catch (FileNotFoundException)
		{
			throw new Exception("Can't find environment \"" + trackDesc.environment + "\"");
		}
		return dictionary;
	}
	
	// Load a track into the scene
	public void LoadTrack(TrackDescriptor descriptor, GameSystem.GameMode mode) 
	{
		// trackMesh must exist before the camera placement and CreateBackground, and trackLoaded
		// is set last so Update does nothing until everything is in place.
		this.descriptor = descriptor;
		MutableDictionary dict = LoadEnvironmentInfo(descriptor);
		
		trackMesh = trackLayer.LoadTrack(dict, descriptor, mode, 0, null);
		// Set camera based on track
		trackLayer.SetCameraViewSize(camera);
		Vector3 pos = new Vector3();
		pos.x = trackMesh.startLapPosition;
		pos.y = trackMesh.GetInterpolatedHeightAt(pos.x);
		pos.z = 0;
		// The offset puts the camera 50 units above and 190 units back from the lap start on the
		// track surface.
		camera.transform.position = pos + cameraOffset;
		
		CreateBackground();

		annotations.LoadAnnotations(descriptor, OnPressAnnotationSign);

		trackLoaded = true;
	}
	
	public static void PreviewTrack(TrackDescriptor trackDesc, GameSystem.GameMode mode)
	{
		MonoSingleton<MenuSystem>.instance.Stash();
		string loadString = string.Format("{0}\n{1}", trackDesc.name, Language.GetTranslatedText("LOADINGSCREEN_LAPS", trackDesc.laps));
		SceneLoader.Arguments args = new SceneLoader.Arguments() { loadingText = loadString };
		SceneLoader.Load(Scenes.trackPreview, 
			delegate // On done loading callback
			{
				try
				{
					// Runs after the preview scene loads; any exception is logged instead of
					// escaping the loader callback.
					TrackPreview tp = UnityEngine.Object.FindObjectOfType(typeof(TrackPreview)) as TrackPreview;
					tp.LoadTrack(trackDesc, mode);
				}
				catch(Exception e)
				{
					Debug.LogError(e);
				}
			},
			delegate // On done unloading callback
			{
			}, args);
	}
	
	void Start()
	{
		MonoSingleton<MenuSystem>.instance.StartWithFirstChildMenu();
	}

	void CreateBackground()
	{
		// Create background
		Sprite background = Sprite.Create("Background", "Backgrounds/holodeck/holodeck", "Materials/Textured");
		// Covers the drive area plus 150 units beyond each edge and sits at z 5, farther from the
		// camera than the track plane at z 0.
		background.size = trackMesh.driveAreaBounds.size + new Vector3(300, 300);
		background.transform.position = new Vector3(0, 0, 5) + (Vector3)(Vector2)trackMesh.driveAreaBounds.center;
		background.ReMesh();
		background.initialized = true;

		// Tile the background
		Vector2 size = background.size;
		// One texture repeat per 5 units, so a 1000-unit-wide background tiles 200 times.
		background.SetTextureScale(new Vector2(size.x / 5.0f, size.y / 5.0f));
		background.GetComponent<Renderer>().material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry + 2;
	}
	
	void Update()
	{
		if(!trackLoaded)
		{
			return;
		}
		
		float zoomDrag = 0.15f;
		
		trackLayer.SetCameraViewSize(camera);
		
		// A wheel step d sets zoomSpeed to -d/0.05, so the first frame changes the field of view
		// by -d; the speed then keeps 85% per frame, e.g. d = 0.1 gives about -0.67 degrees in
		// total, clamped to 10..50.
		float wheelZoomDelta = Input.GetAxis("Mouse ScrollWheel");
		if(Mathf.Abs(wheelZoomDelta) > 0.01f)
		{
			zoomSpeed = -wheelZoomDelta / zoomSpeedModifier;
		}
		float newFOV = camera.fieldOfView + zoomSpeed *  zoomSpeedModifier;
		camera.fieldOfView = Mathf.Clamp(newFOV, 10, 50);
		
		// Without a sign drag the camera moves opposite to the world-space drag, so the track
		// follows the finger.
		if(!startedOnSign)
		{
			// Verify
			Vector3 newPosition = camera.transform.position;
			newPosition -= dragDiff;
			float cameraDistance = newPosition.z;

			Bounds driveArea = trackMesh.driveAreaBounds;
			float minCamYPos = driveArea.center.y - driveArea.size.y / 2.0f;
			float maxCamYPos = driveArea.center.y + driveArea.size.y / 2.0f;
			float camStartLakePosExtension = 20.0f;
			
			// Vertical limits are the drive area's bottom and top raised by the 50-unit camera
			// offset; horizontally the camera may go 20 units plus half the view width left of the
			// lap start, and up to the finish line.
			newPosition.y = Mathf.Clamp(newPosition.y, minCamYPos + cameraOffset.y, maxCamYPos + cameraOffset.y);
			newPosition.x = Mathf.Clamp(newPosition.x, trackMesh.startLapPosition - camStartLakePosExtension - camera.GetViewSizeAtDistance(cameraDistance).x / 2.0f, trackMesh.finishLinePosition);
			camera.transform.position = newPosition;
		}
		else if(currentObject != null)
		{
			// The selected object follows the drag but stays at least 3 units above the terrain
			// height at its x.
			Vector3 newPos = currentObject.transform.position + dragDiff;
			float minHeight = trackMesh.GetInterpolatedHeightAt(newPos.x) + 3;
			newPos.y = Mathf.Max(newPos.y, minHeight);
			currentObject.transform.position = newPos;
		}
		// After a flick the motion keeps 90% each frame, e.g. 5, 4.5, 4.05; otherwise it is
		// cleared so each drag event moves things only once.
		if(isFlicking)
		{
			dragDiff *= (1-dragDrag);
		}
		else
		{
			dragDiff = Vector3.zero;
		}
		
		zoomSpeed *= 1-zoomDrag;
		
		if(currentObject != null)
		{
			float perSecond = Mathf.PI * 2;
			float maxSize = 0.075f;
			// Pulses once per second between scale 0.925 and 1.075, timed from selectedObjectTime.
			currentObject.transform.localScale = Vector3.one + Vector3.one * ((Mathf.Sin((Time.realtimeSinceStartup - selectedObjectTime) * perSecond) * maxSize));
		}
		
		if(touchCanceled && Input.touchCount == 0)
		{
			touchCanceled = false;
			isZoom = false;
		}
	}
	
	void OnDragStart(DragInfo info)
	{
		isDraging = true;
		dragDiff = Vector3.zero;
		isFlicking = false;
	}
	
	void OnDrag(DragInfo info)
	{
		// Both points are projected onto the z = 0 plane; the world difference keeps dragDiff's z
		// and is skipped if either ray misses the plane.
		Vector3? oldPos = ScreenToWorld(info.pos-info.delta);
		Vector3? newPos = ScreenToWorld(info.pos);
		if(oldPos.HasValue && newPos.HasValue)
		{
			Vector3 diff = newPos - oldPos ?? default(Vector3);
			dragDiff = lastDiff = new Vector3(diff.x, diff.y, dragDiff.z);
		}
	}
	
	void OnDragEnd(DragInfo info)
	{
		isDraging = false;
		// A flick is flagged by the gesture or by a last step longer than 4 world units (squared
		// length over 16); a drag that started on a sign leaves no inertia.
		isFlicking = info.isFlick || lastDiff.sqrMagnitude > 16;
		if(isFlicking)
		{
			dragDiff = lastDiff;
		}
		if(startedOnSign)
		{
			dragDiff = lastDiff = Vector3.zero;
		}
		startedOnSign = false;
	}
	
	Vector3? ScreenToWorld(Vector2 positionOnScreen)
	{
		float distance;
		Ray ray = camera.ScreenPointToRay(positionOnScreen);
		if (plane.Raycast(ray, out distance))
		{
			return ray.GetPoint(distance);
		}
		return null;
	}
	
	void OnPinch(PinchInfo info)
	{
		zoomSpeed = info.magnitude;
		isZoom = true;
	}
	
	void OnEnable()
	{
		Gesture.onDraggingE += OnDrag;
		Gesture.onDraggingStartE += OnDragStart;
		Gesture.onDraggingEndE += OnDragEnd;
		Gesture.onPinchE += OnPinch;
		Gesture.onTouchDownE += OnTouchStarted;
		Gesture.onTouchE += OnTouchHandler;
		Gesture.onTouchUpE += OnTouchEndedHandler;
	}
	
	void OnDisable()
	{
		Gesture.onDraggingE -= OnDrag;
		Gesture.onDraggingStartE -= OnDragStart;
		Gesture.onDraggingEndE -= OnDragEnd;
		Gesture.onPinchE -= OnPinch;
		Gesture.onTouchDownE -= OnTouchStarted;
		Gesture.onTouchE -= OnTouchHandler;
		Gesture.onTouchUpE -= OnTouchEndedHandler;
	}
	
	void OnTouchHandler(Vector2 pos)
	{
		// A touch counts as a tap only with no zoom, drag or menu hit; otherwise the cancel
		// handler runs once, and touchCanceled latches until Update sees no touches.
		if(!isZoom && !isDraging && !touchedMenu)
		{
			OnTouch(pos);
		}
		else if(!touchCanceled)
		{
			OnTouchCancel(pos);
		}
		touchCanceled = touchCanceled || isDraging || isZoom;
	}
	
	void OnTouchStarted(Vector2 pos)
	{
		// Marks a menu touch when a ray from the menu camera hits any collider on any layer within
		// the near-to-far clip distance.
		Ray ray = menuCamera.ScreenPointToRay(pos);
		RaycastHit m_hit;
		int layerMask = ~0;
		float maxRaycastDistance = menuCamera.farClipPlane - menuCamera.nearClipPlane;
		touchedMenu = Physics.Raycast(ray, out m_hit, maxRaycastDistance, layerMask);
	}
	
	void OnTouchEndedHandler(Vector2 pos)
	{
		if(!touchCanceled && !touchedMenu)
		{
			OnTouchEnded(pos);
		}
		touchedMenu = false;
	}
	
	void OnTouch(Vector2 pos)
	{
	}
	
	void OnTouchEnded(Vector2 pos)
	{
		Vector3? screenPos = ScreenToWorld(pos);
		if(!startedOnSign && screenPos.HasValue)
		{
		}
		startedOnSign = false;
	}
	
	void OnTouchCancel(Vector2 pos)
	{
	}
	
	void AddAnnotation(Vector2 position)
	{
		// Check if point is below terrain height
		float minHeight = trackMesh.GetInterpolatedHeightAt(position.x) + 3;
		if(position.y < minHeight)
		{
			return;
		}
		position.y = Mathf.Max(position.y, minHeight);
		currentObject = annotations.AddAnnotation(currentSignType, position, OnPressAnnotationSign);
	}
	
	bool OnPressAnnotationSign(AnnotationSign o)
	{
		// The pressed sign is removed and the selection cleared; startedOnSign stays set so the
		// following drag does not pan the camera.
		currentObject = o.gameObject;
		startedOnSign = true;
		GameObject.Destroy(o.gameObject);
		// Null dangling reference
		startedOnSign = true;
		currentObject = null;
		return true;
	}
	
	public void SetSignType(Annotations.AnnotationType type)
	{
		currentSignType = type;
	}
}
