using UnityEngine;

/// <summary>
/// Generates background silhouettes.
/// </summary>
public class TrackDoodadLayer : MonoBehaviour {
  /// <summary>
  /// The size of a sprite is in world units, and the sprite's aspect ratio sets its height.
  /// </summary>
  public class TrackDoodadDescriptor {
    // This may not be needed after sprites are independent, since
    // they will be pre-made to point in the correct direction.
    public float angle;
    public UISpriteData sprite;
    public float size;
    public Vector2 anchor;

    public TrackDoodadDescriptor() : this(null, 0, 10, new Vector2(0.5f, 0.5f)) {}

    public TrackDoodadDescriptor(UISpriteData sprite, float angle, float size, Vector2 anchor) {
      this.sprite = sprite;
      this.angle = angle;
      this.size = size;
      this.anchor = anchor;
    }
  }

  public class TrackDoodadLayerDescriptor {
    public string name;
    public TrackDoodadDescriptor[] doodadDescriptors;
    public UIAtlas atlas;

    public float xStart;
    public float xEnd;
    public float xSpacing;
    public float xVariation;

    public float zMin;
    public float zMax;

    public float yMin;
    public float yMax;

    public float scaleMin;
    public float scaleMax;

    // during level generation these numbers represent world height in pixels
    // this is a different scale than RTE map grid tiles.
    public float trackMinHeight;
    public float trackMaxHeight;
    public float trackMaxHeightDiff;
    public int trackHeightDiffChecks;

    public bool yRelativeToTrack;
    public float xAngle;

    public TrackDoodadLayerDescriptor() {
      doodadDescriptors = null;
      atlas = null;

      xStart = 0;
      xEnd = 0;
      xSpacing = 30;
      xVariation = 5;

      zMin = 0;
      zMax = 0;

      yMin = 0;
      yMax = 0;

      scaleMin = 1;
      scaleMax = 1;

      trackMinHeight = float.MinValue;
      trackMaxHeight = float.MaxValue;
      trackMaxHeightDiff = float.MaxValue;
      trackHeightDiffChecks = 0;

      yRelativeToTrack = true;
      xAngle = 0;
    }
  }

  protected class TrackDoodad {
    public UISpriteData sprite;
    public Vector3 pos;
    public Color color;
    public float scale;
    public int type;
  }

  protected float xStart;
  protected float xSpacing;

  protected string descName;

  protected GameObject node;

  protected int numDoodads;

  /// <summary>
  /// Samples trackHeightDiffChecks columns centred on xPos. For example, 4 checks cover columns
  /// start-2 to start+1. If checks is 0, the test is skipped.
  /// </summary>
  private bool IsWithinHeightDiff(TrackDoodadLayerDescriptor desc, Track track, float xPos, float yPos) {
    int checks = desc.trackHeightDiffChecks;
    if (checks == 0) {
      return true;
    }
    int startColumn = track.GetColumn(xPos);
    for (int i = 0; i < checks; ++i) {
      int column = startColumn + i - (checks / 2);
      float trackY = track.GetHeightAt(column);
      float dY = Mathf.Abs(trackY - yPos);
      if (dY > desc.trackMaxHeightDiff) {
        return false;
      }
    }
    return true;
  }

  public void SetupTrackDoodadLayer(TrackDoodadLayerDescriptor desc, Track track, int randomSeed, bool endlessMode, GameRenderQueue renderPriority, string shaderName) {

    Shader shader = Shader.Find(shaderName);

    descName = desc.name;
    // Seeding the global Random makes the layout repeat exactly for a given seed, as long as the
    // calls below keep their order.
    Random.seed = randomSeed;

    float actualLength = track.actualLength - track.startLapPosition;
    // This is an upper bound on slots, one per xSpacing across the track after the lap start.
    // Slots skipped by the height filters stay unused at the end.
    int numDoodadsLayer = Mathf.CeilToInt(actualLength / desc.xSpacing);
    TrackDoodad[] doodadsLayer = new TrackDoodad[numDoodadsLayer];

    xStart = track.startLapPosition + desc.xStart + Random.Range(0, desc.xSpacing);
    xSpacing = desc.xSpacing;
    float lapLength = track.lapLength + track.lapPadding;
    float trackLapEnd = track.startLapPosition + lapLength;
    bool useEndlessMode = false;

    // When in endless mode, we want to repeat one lap, so
    // store the number of doodads we put in the first lap,
    // and start repeating them once we pass trackLapEnd
    int firstLapDoodads = 0;
    int lapsRepeated = 0;

    float pos = xStart;

    float xVariationEntropy = 0;
    Material sharedMaterial = null;

    for (int i = 0; i < numDoodadsLayer; i++) {

      doodadsLayer[i] = new TrackDoodad();
      if (useEndlessMode) {
        // Endless mode copies the doodad from one lap back, firstLapDoodads slots earlier, and
        // shifts it by lapLength.
        TrackDoodad d1 = doodadsLayer[numDoodads - firstLapDoodads];
        TrackDoodad d2 = doodadsLayer[numDoodads++];

        d2.sprite = d1.sprite;
        d2.pos = d1.pos;
        d2.color = d1.color;
        d2.scale = d1.scale;
        d2.type = d1.type;
        d2.pos.x += lapLength;

        TrackDoodadDescriptor repeatDesc = desc.doodadDescriptors[d2.type];
        float repeatSz = d2.scale * repeatDesc.size;
        float repeatSzY = repeatSz * ((float)d2.sprite.height / (float)d2.sprite.width);
        Sprite repeatSprite = Sprite.Create(desc.atlas, d2.sprite);
        repeatSprite.GetComponent<Renderer>().sharedMaterial = sharedMaterial;
        repeatSprite.anchorPoint = Vector2.zero;
        repeatSprite.transform.parent = transform;
        repeatSprite.transform.position = d2.pos;
        repeatSprite.size = new Vector2(repeatSz, repeatSzY);
        repeatSprite.ReMesh();

        // A repeat lap is finished once the total count is a multiple of firstLapDoodads.
        if ((numDoodads % firstLapDoodads) == 0) {
          lapsRepeated++;

          // once we've repeated the same track a total of numLaps,
          // we can go back to using a normal terrain generated from the
          // x at the end of the level.
          if (lapsRepeated == track.numLaps) {
            useEndlessMode = false;
            // Placement resumes from the last repeated x, so later doodads follow on after the
            // repeated laps.
            pos = d2.pos.x;
          }
        }
      } else {
        // determine our doodad height
        float trackY = track.GetInterpolatedHeightAt(pos);

        // if we're outside our allowed vertical range,
        // ignore this tracktile in the doodad layer.
        // This is useful for things like trees that shouldn't
        // be placed in lava pits.
        if (!(trackY < desc.trackMinHeight || trackY > desc.trackMaxHeight || !IsWithinHeightDiff(desc, track, pos, trackY))) {
          TrackDoodad doodad = doodadsLayer[numDoodads];
          doodad.pos.x = pos;
          doodad.pos.y = Random.Range(desc.yMin, desc.yMax);

          // add a fixed offset to the vertical position
          doodad.pos.z = Random.Range(desc.zMin, desc.zMax);

          // if the y is marked as relative, add the y position of the track
          if (desc.yRelativeToTrack) {
            doodad.pos.y += trackY;
          }
          doodad.scale = Random.Range(desc.scaleMin, desc.scaleMax);
          doodad.color = Color.white;
          // The upper bound of the integer Random.Range is exclusive, so the index always fits
          // doodadDescriptors.
          doodad.type = Random.Range(0, desc.doodadDescriptors.Length);

          TrackDoodadDescriptor doodadDesc = desc.doodadDescriptors[doodad.type];

          doodad.sprite = doodadDesc.sprite;

          // Create a sprite our parent gameobject
          float aspect = (float)doodad.sprite.height / (float)doodad.sprite.width;
          float sz = doodad.scale * doodadDesc.size;
          float szY = doodad.scale * doodadDesc.size * aspect;


          Sprite bgSprite = Sprite.Create(desc.atlas, doodad.sprite);
          // Assign our material to the first sprite
          // and merge the rest to it.
          if (numDoodads == 0) {
            bgSprite.GetComponent<Renderer>().sharedMaterial.shader = shader;
            bgSprite.GetComponent<Renderer>().sharedMaterial.renderQueue = (int)renderPriority;
            sharedMaterial = bgSprite.GetComponent<Renderer>().sharedMaterial;
          }
          else
          {
            bgSprite.GetComponent<Renderer>().sharedMaterial = sharedMaterial;
          }

          bgSprite.anchorPoint = Vector2.zero;
          bgSprite.transform.parent = transform;
          bgSprite.transform.position = doodad.pos;
          bgSprite.size = new Vector2(sz, szY);
          bgSprite.ReMesh();

          numDoodads++;
        }
      }

      if (!useEndlessMode) {
        // How much to vary our xSpacing?
        float v = Random.Range(-desc.xVariation, desc.xVariation);

        // Cause doodads to exponentially get spread
        // out further away
        v += Random.Range(0.0f, xVariationEntropy * 0.25f);
        xVariationEntropy -= v;

        // Add the given offset
        pos += (desc.xSpacing + v) * Platform.device.doodadSpacingMultiplier;

        // This switches to lap repetition only once, after the first lap has been filled in the
        // normal way.
        if (endlessMode && lapsRepeated == 0 && pos > trackLapEnd) {
          useEndlessMode = numDoodads > 0;
          firstLapDoodads = numDoodads;
          lapsRepeated++;
        }
      }

      if (desc.xEnd > 0 && pos > desc.xEnd) break;
    }

    // Combines the child sprites, which share one material, into static batches.
    StaticBatchingUtility.Combine(gameObject);
  }
}
