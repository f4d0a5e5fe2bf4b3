/*
 * Builds the scene for one track under this object: a light, the track mesh, side meshes, optional
 * rocks, fences and billboards, and a finish line. Each loader stores the environment dictionary
 * and seed, sets up lighting, instantiates and loads the track mesh, then builds the sides and
 * finish line. The sides and finish line read the loaded track's width, bounds or data, so they
 * must come after the mesh. The "environment" string chooses the side style: "stadium" gets a
 * skirt and blocks, and any other value loads an atlas of that name. Editable tracks can drop
 * their sides with BeginEdit and rebuild them with EndEdit from the stored dictionary and seed.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.CrashLog;
using Drasania.Net;

public class TrackLayer : MonoBehaviour {
	
	[SerializeField]
	private TrackMesh trackPrefab;
	[SerializeField]
	private TrackSideMesh trackSideFarPrefab;
	[SerializeField]
	private TrackSideMesh trackSideNearPrefab;
	[SerializeField]
	private Shader finishLineShader;
	
	private UIAtlas doodadAtlas;
	
	private TrackSideMesh trackSideFar; // Sky
	private TrackSideMesh trackSideNear; // Cliff
	private TrackSideMesh trackSideNearSkirt; // Skirt
	
	private Fence nearFence;
	private Fence farFence;
	
	private FinishLine finishLine;
	
	private TrackLight trackLight;
	private TrackMesh track;

	/// <summary>
	/// Track seed from the latest load, kept so EndEdit can rebuild identical sides; GetSeedling
	/// offsets it per side.
	/// </summary>
	private int seed;
	
	/// <summary>
	/// Set true by CreateEditableTrack and LoadEditableTrack; BeginEdit and EndEdit refuse to run
	/// without it, and CreateTrackSides skips rock layers while it is set.
	/// </summary>
	private bool isEditableTrack;
	private bool isEditing;
	
	/// <summary>
	/// Settings from the latest load; the shown code reads its "environment", "light",
	/// "trackSideSprites" and "trackNearSideSkirtColor" entries.
	/// </summary>
	public MutableDictionary environmentInfo { get; private set; }
	
	/// <summary>
	/// Builds a one-lap editable track with no file: new int[length] leaves every height at zero,
	/// so length 100 gives 100 flat heights. Rocks are skipped because isEditableTrack is set
	/// before the sides are built.
	/// </summary>
	public TrackMesh CreateEditableTrack(MutableDictionary environmentInfo, int length, int seed) {
		this.environmentInfo = environmentInfo;
		this.seed = seed;
		
		isEditableTrack = true;
		
		// This local shadows the field; SetupLighting also stores the new instance in the field.
		TrackLight trackLight = SetupLighting(environmentInfo);
		
		int laps = 1;
		TrackData data = new TrackData{heights = new int[length]};
		
		track = (TrackMesh)Instantiate(trackPrefab);
		track.transform.parent = transform;
		track.LoadFile(environmentInfo, data, laps, false, true);
		track.SetupLighting(trackLight);
		
		string environment = (string)environmentInfo["environment"];
		if(environment == "stadium") {
			CreateStadiumTrackSides(environmentInfo, seed, track);
		}
		else {
			UIAtlas atlas = GameResources.LoadAtlas("Atlases/"+environment);
			
			CreateTrackSides(environmentInfo, atlas, seed, track);
		}
		
		CreateFinishLine(environmentInfo);
		
		return track;
	}
	
	/// <summary>
	/// Reads heights from a .trk stream. Any result that is not TrkTrackData, and any load
	/// exception, is logged and returns null before sides or finish line exist, though the lighting
	/// has already been replaced.
	/// </summary>
	public TrackMesh LoadEditableTrack(Stream stream, MutableDictionary environmentInfo, int seed) {
		this.environmentInfo = environmentInfo;
		this.seed = seed;
		
		isEditableTrack = true;
		
		TrackLight trackLight = SetupLighting(environmentInfo);
		
		try {
			TrkTrackData data = TrackLoader.LoadStream(stream, ".trk") as TrkTrackData;
			if(data == null)
				throw new System.Exception("Unable to load track");
			
			track = (TrackMesh)Instantiate(trackPrefab);
			track.transform.parent = transform;
			
			track.LoadFile(environmentInfo, data, 1, false, true);
			
			track.SetupLighting(trackLight);
		}
		catch(System.Exception e) {
			Debug.LogException(e);
			return null;
		}
		
		string environment = (string)environmentInfo["environment"];
		if(environment == "stadium") {
			CreateStadiumTrackSides(environmentInfo, seed, track);
		}
		else {
			UIAtlas atlas = GameResources.LoadAtlas("Atlases/"+environment);
			
			CreateTrackSides(environmentInfo, atlas, seed, track);
		}
		
		CreateFinishLine(environmentInfo);
		
		return track;
	}
	
	/// <summary>
	/// Opens the descriptor's stream, or a file when it has none, parses it and passes the data to
	/// the other overload. The listed modes, and movie recording, read a raw track at filename,
	/// trying ".trk" then ".itrack". Other modes read the entries filename+".itrack" then
	/// filename+".trk" from the archive at dataPath. The using block disposes the stream in both
	/// cases, including one supplied through trackDesc.
	/// </summary>
	public TrackMesh LoadTrack(MutableDictionary environmentInfo, TrackDescriptor trackDesc, GameSystem.GameMode gameMode, int seed, JamEvent evnt = null) {
		this.environmentInfo = environmentInfo;
		this.seed = seed;
		
		TrackMesh track = null;
		
		bool isMultiplayer = false;
		
		if(gameMode == GameSystem.GameMode.Jam || gameMode == GameSystem.GameMode.GumblerJam || gameMode == GameSystem.GameMode.Gumbler || gameMode == GameSystem.GameMode.Challenge || gameMode == GameSystem.GameMode.Editor || isMultiplayer || DebugSettings.instance.recordMovie) {
			using(Stream stream = trackDesc.stream ?? File.OpenRead(trackDesc.filename)) {
				string[] extensions = {".trk",".itrack"};
				for(int i=0;i<extensions.Length;i++) {
					// Rewind before each attempt, since a failed parse may have moved the
					// position.
					stream.Seek(0, SeekOrigin.Begin);
					track = null;
					try {
						TrackData data = TrackLoader.LoadStream(stream, extensions[i]);
						if(data == null)
							throw new System.Exception("Unable to load track");
						
						track = LoadTrack(environmentInfo, trackDesc, data, seed, false, evnt);
						break;
					}
					catch(System.Exception e) {
						Debug.LogException(e);
					}
				}
			
				// When neither format parses, the file at filename is deleted and the exception
				// goes to the caller.
				if(track == null) {
					File.Delete(trackDesc.filename);
					throw new System.Exception("Unable to load track");
				}
			}
		}
		else {
			using(Stream stream = trackDesc.stream ?? File.OpenRead(trackDesc.dataPath)) {
				string[] extensions = {".itrack",".trk"};
				for(int i=0;i<extensions.Length;i++) {
					string ext = extensions[i];
					
					string fileName = trackDesc.filename + ext;
					stream.Seek(0, SeekOrigin.Begin);
					
					// A size of zero or less makes the loop try the next extension.
					long length = ZipUtil.GetFileSize(fileName, stream, true);
					if(length <= 0)
						continue;
					
					// The buffer is sized to the entry, then rewound so parsing starts at the
					// first unpacked byte.
					using(MemoryStream memStream = new MemoryStream((int)length)) {
						bool result = ZipUtil.UnpackFile(fileName, stream, memStream);
						memStream.Seek(0, SeekOrigin.Begin);
						
						TrackData data = TrackLoader.LoadStream(memStream, ext);
						
						track = LoadTrack(environmentInfo, trackDesc, data, seed, false, evnt);
						break;
					}
				}
			}
		}
		
		// Null when neither archive entry was found; the raw-file branch throws instead.
		return track;
	}
	
	/// <summary>
	/// Builds the playable track from parsed data in this order: lighting, lap count, mesh, sides,
	/// then for non-stadium environments mountain fences and sponsor billboards, then the finish
	/// line, and last MadSkillsPhysics.AddTrack. It writes the resolved lap count back into
	/// trackDesc.
	/// </summary>
	public TrackMesh LoadTrack(MutableDictionary environmentInfo, TrackDescriptor trackDesc, TrackData data, int seed, bool endlessMode = false, JamEvent evnt = null) {
		this.environmentInfo = environmentInfo;
		this.seed = seed;
		
		TrackLight trackLight = SetupLighting(environmentInfo);
		
		// A positive trackDesc.laps is kept. Otherwise a TrkTrackData's own laps is used, and if
		// that is not positive either, 1 is used. Example: trackDesc.laps 0 with file laps 3 gives
		// 3; a non-trk format with laps 0 gives 1.
		if(trackDesc.laps <= 0) {
			if(data is TrkTrackData)
				trackDesc.laps = (data as TrkTrackData).laps;
			
			if(trackDesc.laps <= 0) {
				trackDesc.laps = 1;
			}
		}
		
		track = (TrackMesh)Instantiate(trackPrefab);
		track.transform.parent = transform;
		track.LoadFile(environmentInfo, data, trackDesc.laps, endlessMode, false);
		track.SetupLighting(trackLight);
		
		string environment = (string)environmentInfo["environment"];
		if(environment == "stadium") {
			CreateStadiumTrackSides(environmentInfo, seed, track);
		}
		else {
			UIAtlas atlas = GameResources.LoadAtlas("Atlases/" + environment);
			
			CreateTrackSides(environmentInfo, atlas, seed, track);
			
			// Fences are built only for mountain tracks, and only when a GameSystem instance
			// exists.
			if(MonoSingleton<GameSystem>.hasInstance && environment == "mountain") {
				CreateFences(environmentInfo, atlas, seed, track);
			}

                // A billboard failure is logged and does not stop the load.
                try {
                    SponsorBillboard.CreateBillboards(track, evnt);
                }
                catch (System.Exception e) {
			        Debug.LogError(e);
                }
		}
		
		CreateFinishLine(environmentInfo);
		
		// Registration comes after all scenery exists; the editable builders never call it.
		MadSkillsPhysics.AddTrack(track);
		
		return track;
	}
	
	/// <summary>
	/// Replaces any earlier finish line. Init receives the track field, so this must run after the
	/// mesh is assigned.
	/// </summary>
	public void CreateFinishLine(MutableDictionary environmentInfo) {
		if(finishLine) {
			Destroy(finishLine.gameObject);
		}
		
		GameObject go = new GameObject("Lap Lines");
		finishLine = go.AddComponent<FinishLine>();
		finishLine.Init(environmentInfo, finishLineShader, track);
	}
	
	/// <summary>
	/// Drops the side meshes so the track can be reshaped; returns false with a warning for
	/// non-editable tracks.
	/// </summary>
	public bool BeginEdit() {
		if(!isEditableTrack) {
			Debug.LogWarning("Can't edit a non-editable track");
			return false;
		}
		
		isEditing = true;
		
		RemoveSides();
		
		return true;
	}
	
	public bool EndEdit() {
		if(!isEditableTrack) {
			Debug.LogWarning("Can't edit a non-editable track");
			return false;
		}
		
		// A null atlas is enough here because CreateTrackSides reads the atlas only for rocks,
		// which are skipped while isEditableTrack is true.
		if((string)environmentInfo["environment"] == "stadium") {
			CreateStadiumTrackSides(environmentInfo, seed, track);
		}
		else {
			CreateTrackSides(environmentInfo, null, seed, track);
		}
		
		CreateFinishLine(environmentInfo);
		
		isEditing = false;
		
		return true;
	}
	
	/// <summary>
	/// Loads the prefab named by "light", destroys the previous light instance, instantiates the
	/// new one, stores it in the field and copies its ambient colour into
	/// RenderSettings.ambientLight.
	/// </summary>
	private TrackLight SetupLighting(MutableDictionary environmentInfo) {
		string lightPrefab = (string)environmentInfo["light"];
		
		UnityEngine.Object obj = GameResources.Load(lightPrefab, typeof(TrackLight));
		
		if(trackLight) {
			Destroy(trackLight.gameObject);
		}
		
		trackLight = Instantiate(obj) as TrackLight;
		
		RenderSettings.ambientLight = trackLight.ambientLight;
		
		return trackLight;
	}
	
	/// <summary>
	/// Hands the camera to each piece that exists. The checks matter because stadium tracks have no
	/// far or near side mesh, and fences exist only on mountain tracks.
	/// </summary>
	public void SetCameraViewSize(Camera camera) {
		if(track)
			track.camera = camera;
		
		if(trackSideFar)
			trackSideFar.SetCameraViewSize(camera);
		if(trackSideNear)
			trackSideNear.SetCameraViewSize(camera);
		if(trackSideNearSkirt)
			trackSideNearSkirt.SetCameraViewSize(camera);
		
		if(nearFence)
			nearFence.SetCameraViewSize(camera);
		if(farFence)
			farFence.SetCameraViewSize(camera);
	}
	
	/// <summary>
	/// Derives different seeds for the near and far sides from one track seed by adding the hash of
	/// a fixed string; the int addition is unchecked by default and may wrap.
	/// </summary>
	private int GetSeedling(bool near) {
		if(near) {
			return this.seed + "(near)".GetHashCode();
		}
		return this.seed + "(far)".GetHashCode();
	}
	
	/// <summary>
	/// Removes the old sides, then builds the far backdrop, then the near cliff and its skirt. Both
	/// near meshes are moved to z = -driveAreaWidth, the same near edge that CreateFences uses,
	/// while z 0 is the far edge.
	/// </summary>
	private void CreateTrackSides(MutableDictionary environmentInfo, UIAtlas atlas, int seed, Track track) {
		int spriteHash = 0;
		
		spriteHash = GetSeedling(false);
		
		RemoveSides();
		
		trackSideFar = (TrackSideMesh)Instantiate(trackSideFarPrefab);
		MutableDictionary trackSideSprites = (MutableDictionary)environmentInfo["trackSideSprites"];
		trackSideFar.BuildSide(environmentInfo, track, spriteHash, 0, (float)trackSideSprites["backOffsetY"], 2, false, Color.black, false);
		// The render queues order the side meshes: skirt 1999 draws first, far side 2461 next,
		// near cliff 3067 last.
		trackSideFar.GetComponent<Renderer>().material.renderQueue = 2461;
		trackSideFar.GetComponent<Renderer>().material.shader = Shader.Find("Drasania/Alpha Blend");
		
		spriteHash = GetSeedling(true);
		
		trackSideNear = (TrackSideMesh)Instantiate(trackSideNearPrefab);
		trackSideNearSkirt = (TrackSideMesh)Instantiate(trackSideNearPrefab);
		
		trackSideNear.transform.parent = transform;
		trackSideNearSkirt.transform.parent = transform;
		
		trackSideNear.transform.position = trackSideNear.transform.position - new Vector3(0, 0, track.driveAreaWidth);
		trackSideNearSkirt.transform.position = trackSideNearSkirt.transform.position - new Vector3(0, 0, track.driveAreaWidth);
		
		trackSideNear.BuildSide(environmentInfo, track, spriteHash, 0, (float)trackSideSprites["frontOffsetY"], 50, false, Color.black, true);
		trackSideNear.GetComponent<Renderer>().material.shader = Shader.Find("Drasania/Alpha Blend No Depth Test");
		
		// The skirt height reaches 200 below the lowest point of the drive area, so
		// driveAreaBounds.min.y = -35 gives 235. Its colour comes from a hex string in the
		// dictionary.
		trackSideNearSkirt.BuildSide(environmentInfo, track, spriteHash, 0, 0, Mathf.Abs(track.driveAreaBounds.min.y) + 200, true, ColorUtil.HexToColor((string)environmentInfo["trackNearSideSkirtColor"]), true);
		trackSideNear.GetComponent<Renderer>().material.renderQueue = 3067;
		trackSideNearSkirt.GetComponent<Renderer>().material.renderQueue = 1999;
		
		string env = (string)environmentInfo["environment"];
		// Rock layers need a GameSystem instance and a non-editable track, and only mountain and
		// desert get them.
		if(MonoSingleton<GameSystem>.hasInstance && !isEditableTrack) {
			if(env == "mountain")
				CreateMountainRocks(track, atlas, seed);
			else if(env == "desert")
				CreateDesertRocks(track, atlas, seed);
		}
	}
	
	/// <summary>
	/// Adds two doodad layers of rock sprites: a far one at z 0.1, just past the far edge, and a
	/// near one in front of the near edge. Setting UnityEngine.Random.seed makes the two
	/// Random.Range layer seeds repeat for the same randomSeed, and it changes the global generator
	/// state for later callers.
	/// </summary>
	private void CreateMountainRocks(Track track, UIAtlas atlas, int randomSeed) {
		UnityEngine.Random.seed = randomSeed;
		
		TrackDoodadLayer.TrackDoodadLayerDescriptor layerDesc = new TrackDoodadLayer.TrackDoodadLayerDescriptor();
		
		{
			layerDesc.xSpacing = 21;
			layerDesc.xVariation = 10;
			layerDesc.scaleMin = .75f;
			layerDesc.scaleMax = 1;
			layerDesc.yMin = -1.8f;
			layerDesc.yMax = -0.5f;
			layerDesc.trackMaxHeightDiff = 2.5f;
			layerDesc.trackHeightDiffChecks = 9;
			
			layerDesc.atlas = atlas;
			
			
			
			bool debug = false;
			layerDesc.doodadDescriptors = new TrackDoodadLayer.TrackDoodadDescriptor[]{
				new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("mountain_rock_back_00"), 0, 7, new Vector2(.5f, 0)),
				new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("mountain_rock_back_01"), 0, 7, new Vector2(.5f, 0)),
				new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("mountain_rock_back_02"), 0, 7, new Vector2(.5f, 0)),
			};
			
			layerDesc.zMax = layerDesc.zMin = .1f;
			
			layerDesc.name = "Stones (far)";
			
			TrackDoodadLayer layer = new GameObject(layerDesc.name).AddComponent<TrackDoodadLayer>();
			
			layer.transform.parent = transform;
			
			layer.SetupTrackDoodadLayer(layerDesc, track, UnityEngine.Random.Range(0, Int32.MaxValue), debug, GameRenderQueue.DoodadLayerFar, "Drasania/Alpha Blend");
		}
		
		{
			// The same descriptor object is changed for the near layer, so spacing, scale, yMax
			// and height checks carry over. yMin rises by 0.5, from -1.8 to -1.3, and z sits 3.5
			// beyond the near edge, so a width of 10 gives -13.5.
			layerDesc.doodadDescriptors = new TrackDoodadLayer.TrackDoodadDescriptor[]{
				new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("mountain_rock_front_00"), 0, 7, new Vector2(.5f, 0)),
				new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("mountain_rock_front_01"), 0, 7, new Vector2(.5f, 0)),
			};
			
			layerDesc.yMin += .5f;
			
			layerDesc.zMax = layerDesc.zMin = -track.driveAreaWidth - 3.5f;
			
			layerDesc.name = "Stones (near)";
			
			TrackDoodadLayer layer = new GameObject(layerDesc.name).AddComponent<TrackDoodadLayer>();
			
			layer.transform.parent = transform;
			
			layer.SetupTrackDoodadLayer(layerDesc, track, UnityEngine.Random.Range(0, Int32.MaxValue), false, GameRenderQueue.DoodadLayerNear, "Drasania/Alpha Blend No Depth Test");
		}
	}
	
	/// <summary>
	/// Follows the mountain layout with bush and rock sprites, a lower y band of -1.9 to -1.2 and a
	/// height tolerance of 2.25.
	/// </summary>
	private void CreateDesertRocks(Track track, UIAtlas atlas, int randomSeed) {
		UnityEngine.Random.seed = randomSeed;
		
		TrackDoodadLayer.TrackDoodadLayerDescriptor layerDesc = new TrackDoodadLayer.TrackDoodadLayerDescriptor();
		
		{
			layerDesc.xSpacing = 21;
			layerDesc.xVariation = 10;
			layerDesc.scaleMin = .75f;
			layerDesc.scaleMax = 1;
			layerDesc.yMin = -1.9f;
			layerDesc.yMax = -1.2f;
			layerDesc.trackMaxHeightDiff = 2.25f;
			layerDesc.trackHeightDiffChecks = 9;
			
			layerDesc.atlas = atlas;
			
			
			
			bool debug = false;
			layerDesc.doodadDescriptors = new TrackDoodadLayer.TrackDoodadDescriptor[]{
				new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("desert_trackprops_bush_1"), 0, 7, new Vector2(.5f, .1f)),
				new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("desert_trackprops_bush_1"), 0, 7, new Vector2(.5f, .1f)),
				
				new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("desert_trackprops_bush_2"), 0, 7, new Vector2(.5f, .1f)),
				new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("desert_trackprops_bush_2"), 0, 7, new Vector2(.5f, .1f)),
				
				new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("desert_trackprops_rock_1"), 0, 7, new Vector2(.5f, .5f)),
				
				new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("desert_trackprops_rock_2"), 0, 7, new Vector2(.5f, .1f))
			};
			
			layerDesc.zMax = layerDesc.zMin = .1f;
			
			layerDesc.name = "Stones (far)";
			
			TrackDoodadLayer layer = new GameObject(layerDesc.name).AddComponent<TrackDoodadLayer>();
			
			layer.transform.parent = transform;
			
			layer.SetupTrackDoodadLayer(layerDesc, track, UnityEngine.Random.Range(0, Int32.MaxValue), debug, GameRenderQueue.DoodadLayerFar, "Drasania/Alpha Blend");
		}
		
		{
			layerDesc.doodadDescriptors = new TrackDoodadLayer.TrackDoodadDescriptor[]{
				new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("desert_trackprops_bush_1"), 0, 7, new Vector2(.5f, .1f)),
				new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("desert_trackprops_bush_1"), 0, 7, new Vector2(.5f, .1f)),
				
				new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("desert_trackprops_bush_2"), 0, 7, new Vector2(.5f, .1f)),
				new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("desert_trackprops_bush_2"), 0, 7, new Vector2(.5f, .1f)),
				
				new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("desert_trackprops_rock_1"), 0, 7, new Vector2(.5f, .5f)),
				
				new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("desert_trackprops_rock_2"), 0, 7, new Vector2(.5f, .1f)),
			};
			
			// The near layer reuses the far descriptor: yMin moves from -1.9 to -1.4, while yMax
			// stays at -1.2.
			layerDesc.yMin += .5f;
			
			layerDesc.zMax = layerDesc.zMin = -track.driveAreaWidth - 3.5f;
			
			layerDesc.name = "Stones (near)";
			
			TrackDoodadLayer layer = new GameObject(layerDesc.name).AddComponent<TrackDoodadLayer>();
			
			layer.transform.parent = transform;
			
			layer.SetupTrackDoodadLayer(layerDesc, track, UnityEngine.Random.Range(0, Int32.MaxValue), false, GameRenderQueue.DoodadLayerNear, "Drasania/Alpha Blend No Depth Test");
		}
	}
	
	/// <summary>
	/// Seeds UnityEngine.Random with the track seed, then builds the near fence at z =
	/// -driveAreaWidth and the far fence at z 0.
	/// </summary>
	private void CreateFences(MutableDictionary environmentInfo, UIAtlas atlas, int seed, Track track) {
		GameObject goNear = new GameObject("Fence (near)");
		GameObject goFar = new GameObject("Fence (far)");
		
		this.nearFence = goNear.AddComponent<Fence>();
		this.farFence = goFar.AddComponent<Fence>();
		
		UnityEngine.Random.seed = seed;
		
		nearFence.BuildFence(Fence.Type.Near, atlas, environmentInfo, track, -track.driveAreaWidth);
		farFence.BuildFence(Fence.Type.Far, atlas, environmentInfo, track, 0);
	}
	
	/// <summary>
	/// Builds a sun ray layer from two mountain sprites, the atlas and the seed.
	/// </summary>
	private void CreateMountainSunRays(MutableDictionary environmentInfo, UIAtlas atlas, int seed, Track track) {
		UISpriteData[] spriteData = new UISpriteData[]{
			atlas.GetSprite("mountain_sun_ray_00"),
			atlas.GetSprite("mountain_sun_ray_01")
		};
		
		SunRayLayer sunRays = SunRayLayer.Create();
		sunRays.BuildSunRays(atlas, spriteData, track, seed);
	}
	
	/// <summary>
	/// Stadium sides are only a 200-deep skirt that follows the track in queue 1999, plus blocks
	/// seeded from the track seed. RemoveSides first clears any earlier far and near meshes, which
	/// are not rebuilt.
	/// </summary>
	private void CreateStadiumTrackSides(MutableDictionary environmentInfo, int seed, Track track) {
		RemoveSides();
		
		trackSideNearSkirt = (TrackSideMesh)Instantiate(trackSideNearPrefab);
		trackSideNearSkirt.transform.parent = transform;
		trackSideNearSkirt.BuildSkirtFollowingTrack(environmentInfo, track, 200, ColorUtil.HexToColor((string)environmentInfo["trackNearSideSkirtColor"]));
		trackSideNearSkirt.GetComponent<Renderer>().material.renderQueue = 1999;
		
		TrackBlock.BuildBlocks(track, seed);
	}
	
	/// <summary>
	/// The fields keep their references after Destroy, but Unity's boolean check on a destroyed
	/// object is false, so later checks skip them.
	/// </summary>
	private void RemoveSides() {
		if(trackSideFar) {
			Destroy(trackSideFar.gameObject);
		}
		if(trackSideNear) {
			Destroy(trackSideNear.gameObject);
		}
		if(trackSideNearSkirt) {
			Destroy(trackSideNearSkirt.gameObject);
		}
	}
}
