/*
 * Builds a one-row height profile for a side-view track and answers position queries about it.
 * LoadFile must run first. It loads the heights and lets HeightMap extend them with a start area,
 * laps, padding and an end area. It then caches lap geometry and builds one plane per segment
 * between neighbouring columns. SetupLighting derives a color per column from those planes, which
 * the light-color lookups read. The reset search scans columns near a position for a run of nearly
 * level columns to put a vehicle back on.
 */
using System;
using UnityEngine;

public abstract class Track : MonoBehaviour {
	const int NO_MIDDLE_LINE = -1;
	const int MAX_TRACK_SIZE_Z = 20;

	public IntPtr physicsPtr = IntPtr.Zero;

	/// <summary>
	/// Mesh data
	/// </summary>
	protected Vector3[] driveAreaVertices;
	protected Vector2[] driveAreaTexCoords;
	protected Color[] driveAreaColors;
	protected int[] driveAreaIndices;
	protected int[] driveAreaIndicesTriangleStrip;

	/// <summary>
	/// Height data
	/// </summary>
	protected int padding;
	/// <summary>
	/// On non-editable tracks LoadFile applies these to the first four height samples: sample 0
	/// becomes int.MaxValue and samples 1 to 3 are raised by 200, 100 and 50.
	/// </summary>
	protected int[] leftSideWall = new int[] { int.MaxValue, 200, 100, 50 };

	/// <summary>
	/// Helpful planes
	/// </summary>
	Plane2[] planes;
	Color32[] lightColors;

	#region Public Variables

	public Bounds driveAreaBounds { get; protected set; }
	public Vector3 scale { get; protected set; }
	public int numLaps { get; private set; }
	public float lapLength { get; private set; }
	public float lapPadding { get; private set; }
	public float actualLength {
		// World length covered by all columns, e.g. 1001 columns give 1000 * 1.8 = 1800 units.
		get { return (hmap.xsize - 1) * scale.x; }
	}
	public float startLapPosition { get; private set; }
	public float finishLinePosition {
		// Lies 800 columns before the end, moved forward by half a lap padding; with lapPadding 18
		// that is actualLength - 1431.
		get { return actualLength - (scale.x * endExtent - lapPadding / 2f); }
	}
	public float middleLinePosition { get; private set; }
	public int startExtent {
		// 23 columns normally, 500 for the editable track.
		get { return 23 + startExtentOffset; }
	}
	public int startExtentOffset { get; private set; }
	public int endExtent { get; private set; }
	public TrackData data { get; private set;}
	public HeightMap hmap { get; private set; }
	public bool hasMiddleLine {
		get { return middleLinePosition != NO_MIDDLE_LINE; }
	}
	public float driveAreaWidth {
		get { return scale.z * 50f; }
	}

	#endregion // Public Variables

	#region Public Methods

	/// <summary>
	/// Load this track from its track data
	/// </summary>
	/// <param name="environmentInfo">Environment information such as birds</param>
	/// <param name="data">The track's data</param>
	/// <param name="laps">The number of laps for this track</param>
	/// <param name="endlessMode">Whether infinite laps are enabled</param>
	/// <param name="isEditableTrack">Whether or not the loaded track in Unity is the editable track</param>
	public virtual void LoadFile(MutableDictionary environmentInfo, TrackData data, int laps, bool endlessMode, bool isEditableTrack) {
		this.data = data;

		hmap = new HeightMap();
		scale = new Vector3(1.8f, 0.025f, 0.7f);

		numLaps = laps;

		// Load height map
		int columns = data.heights.Length;
		hmap.SetHeightData(data.heights, columns, 1);

		// Editable tracks get a start area 477 columns longer.
		startExtentOffset = isEditableTrack ? (480 - 3) : 0;
		endExtent = 800;
		padding = 10;
		hmap.ExtendHeightMap(startExtent, numLaps, padding, endExtent);

		if (!isEditableTrack) {
			for (int i=0; i < leftSideWall.Length; i++) {
				if (leftSideWall[i] < int.MaxValue) {
					hmap.heightData[i] += leftSideWall[i];
				}
				else {
					hmap.heightData[i] = int.MaxValue;
				}
			}
		}

		hmap.stepScale = scale;

		// Cache these values so that we don't do the math every time we need them
		lapLength = scale.x * (columns - 1);
		lapPadding = scale.x * hmap.padding;
		startLapPosition = startExtent * scale.x;
		if (numLaps > 1) {
			// The middle line lies half a padding past the first lap, e.g. 180 + 18 / 2 = 189; a
			// single lap has none.
			middleLinePosition = lapLength + (lapPadding / 2f);
		} else {
			middleLinePosition = NO_MIDDLE_LINE;
		}

		// Planes must exist before SetupLighting or GetPlaneAt is called.
		BuildPlanes();
	}

	public void SetupLighting(TrackLight trackLight) {
		Light light = trackLight.GetComponent<Light>();
		Vector3 lightVector = trackLight.transform.localRotation * Vector3.back;
		Color lightColor = light.color;
		Color ambientColor = trackLight.ambientLight;
		lightColors = new Color32[hmap.xsize];

		Vector3 lastNormal = Vector3.zero;
		for (var i = 0; i < hmap.xsize - 1; i++) {
			Vector3 curNormal = planes[i].normal;
			// Each column's normal averages the segment normals on either side; column 0 averages
			// with zero, so it takes segment 0's normal.
			Vector3 averagedNormal = (lastNormal + curNormal).normalized;
			// Lambert term clamped at zero, added to the ambient color, with alpha forced to 1.
			float diffuseDot = Mathf.Max(0f, Vector3.Dot(averagedNormal, lightVector));
			Color diffuseColor = ambientColor + lightColor * diffuseDot * light.intensity;
			diffuseColor.a = 1f;
			lightColors[i] = diffuseColor;
			lastNormal = curNormal;
		}
		// There is one fewer plane than columns, so the last column copies its neighbour.
		lightColors[hmap.xsize - 1] = lightColors[hmap.xsize - 2];
	}

	/// <summary>
	/// One step of a flat-run scan. A height change from the previous column above
	/// maxHeightDiffPerColumn resets the run. Otherwise the run grows, and startHeight keeps the
	/// highest height in it, including the column before it began. Returns the column where the run
	/// reaches cols columns, else -1, updating previousHeight whenever it returns -1.
	/// </summary>
	int FindFlatSurfaceKernel(Vector3 stepScale, int cols, int column, ref int sufficientlyFlat,
		float maxHeightDiffPerColumn, ref float previousHeight, ref float startHeight
	) {
		var curHeight = hmap.GetTrueHeightAtPoint(column, 0) * stepScale.y;
		var heightDiff = Mathf.Abs(curHeight - previousHeight);
		if (heightDiff > maxHeightDiffPerColumn) {
			sufficientlyFlat = 0;
			startHeight = -1000000f;
		} else {
			if (sufficientlyFlat == 0) {
				startHeight = Mathf.Max(startHeight, previousHeight);
			}
			++sufficientlyFlat;
			startHeight = Mathf.Max(startHeight, GetHeightAt(column));
			if (sufficientlyFlat >= cols) {
				return column;
			}
		}
		previousHeight = curHeight;
		return -1;
	}

	int FindGoodSpotForwards(Vector3 stepScale, int curColumn, int maxColumn, int minColumn,
		int cols, float maxHeightDiffPerColumn, out float startHeight
	) {
		// Scans from curColumn up to maxColumn - 2, first comparing against the height at
		// minColumn. The result is the column where the flat run starts; with no run it is -1 -
		// cols, which is negative.
		var previousHeight = hmap.GetTrueHeightAtPoint(minColumn, 0) * stepScale.y;
		startHeight = -1000000f;
		var sufficientlyFlat = 0;
		var foundSpot = -1;
		for (var column = curColumn; column < maxColumn - 1; column++) {
			foundSpot = FindFlatSurfaceKernel(stepScale, cols, column, ref sufficientlyFlat,
				maxHeightDiffPerColumn, ref previousHeight, ref startHeight);
			if (foundSpot >= 0) {
				break;
			}
		}
		return foundSpot - cols;
	}

	int FindGoodSpotBackwards(Vector3 stepScale, int curColumn, int maxColumn, int minColumn,
		int cols, float maxHeightDiffPerColumn, out float startHeight
	) {
		// Scans from curColumn down to minColumn + 2 and returns the column where the run
		// completed, which is its lowest column, or -1.
		var previousHeight = hmap.GetTrueHeightAtPoint(minColumn, 0) * stepScale.y;
		startHeight = -1000000f;
		var sufficientlyFlat = 0;
		var foundSpot = -1;
		for (var column = curColumn; column > minColumn + 1; column--) {
			foundSpot = FindFlatSurfaceKernel(stepScale, cols, column, ref sufficientlyFlat,
				maxHeightDiffPerColumn, ref previousHeight, ref startHeight);
			if (foundSpot >= 0) {
				break;
			}
		}
		return foundSpot;
	}

	[System.Diagnostics.ConditionalAttribute("UNITY_EDITOR")]
	void DebugDrawColumn(int curColumn, Color color) {
		var x = curColumn * hmap.stepScale.x;
	}

	[System.Diagnostics.ConditionalAttribute("UNITY_EDITOR")]
	void DebugDrawColumn(int curColumn, Color color, float y) {
		if (!DebugSettings.instance.drawRestartDebugLines) {
			return;
		}
		var x = curColumn * hmap.stepScale.x;
		var pos = new Vector3(x, y, 0f);
		Debug.DrawLine(pos, pos + new Vector3(0f, 0f, -MAX_TRACK_SIZE_Z), color, 5f);
	}

	/// <summary>
	/// Returns a point to place a vehicle on: x at a run of level columns long enough for
	/// flatLength, and y just above the highest height in that run. It searches ahead first, then
	/// behind, and falls back to column 26.
	/// </summary>
	public Vector3 FindGoodResetSpot(float currentPos, float flatLength, float maxHeightDiff) {
		float maxHeight;
		var forceSearchBackwards = false;
		// Past the finish only the backward search is used, starting just before the line.
		if (currentPos > finishLinePosition) {
			currentPos = finishLinePosition - 1;
			forceSearchBackwards = true;
		}
		var stepScale = hmap.stepScale;
		var curColumn = (int)(currentPos / stepScale.x);
		var maxColumn = curColumn + 15; // Column that is just ahead of the player
		var minColumn = curColumn - 200; // Column that is just behind the player

		Vector3 resetPos = Vector3.zero;

		// The search floor is fixed at column 26, the same column the fallback uses.
		minColumn = 26;

		// Example: flatLength 10 gives (int)(10 / 1.8) + 1 = 6 columns, and maxHeightDiff 0.6 then
		// allows 0.1 per column.
		var cols = (int)(flatLength / stepScale.x) + 1;
		var maxHeightDiffPerCol = maxHeightDiff / cols;
		var foundSpot = -1;
		var curHeight = 0f;
		if (!forceSearchBackwards) {
			foundSpot = FindGoodSpotForwards(stepScale, curColumn, maxColumn, minColumn,
				cols, maxHeightDiffPerCol, out curHeight);
		}
		if (foundSpot < 0) {
			foundSpot = FindGoodSpotBackwards(stepScale, curColumn, maxColumn, minColumn,
				cols, maxHeightDiffPerCol, out curHeight);
		}
		if (foundSpot < 0) {
			foundSpot = 26;
			// Fallback height is the highest of columns 26 to 33, and it lowers the 0.3 offset
			// only when it is below -0.3. For example, -1 gives 0.3 - 1 = -0.7 and a final y of
			// -0.6, while any height of -0.3 or more gives y 0.4.
			maxHeight = GetHeightAt(minColumn);
			for (int i = 1; i < 8; ++i) {
				maxHeight = Mathf.Max(maxHeight, GetHeightAt(minColumn + i));
			}
			curHeight = 0.3f;
			if (maxHeight + 0.3f < 0) {
				curHeight += maxHeight;
			}
		}
		resetPos.y = curHeight + 0.1f;
		resetPos.x = foundSpot * stepScale.x;
		return resetPos;
	}

	/// <summary>
	/// Gets the current lap number given an x position in the scene
	/// </summary>
	/// <returns>The lap number</returns>
	public int GetLapNumberFromPosition(float xPosition) {
		if (middleLinePosition != NO_MIDDLE_LINE) {
			// Shifts x so lap 1 begins half a padding before the start line, then divides by lap
			// length plus a full padding. Example: startLapPosition 41.4, lapPadding 18 and middle
			// 189 turn x 300 into 267.6, and 267.6 / 198 gives lap 2. Results are clamped to
			// numLaps.
			xPosition = xPosition - startLapPosition + (lapPadding * 0.5f);
			if (xPosition < 0) {
				return 1;
			}
			int lap = 1 + (int)(xPosition / (middleLinePosition + (lapPadding * 0.5f)));
			if (lap > numLaps) {
				return numLaps;
			}
			return lap;
		} else {
			return 1;
		}
	}



	/// <summary>
	/// Gets height at the given index
	/// </summary>
	/// <param name="xIndex">Index</param>
	/// <returns>Height</returns>
	public float GetHeightAt(int xIndex) {
		// Out-of-range indices read as height 0.
		if (xIndex >= hmap.xsize || xIndex < 0) {
			return 0f;
		}

		return hmap.GetTrueHeightAtPoint(xIndex, 0) * hmap.stepScale.y;
	}

	/// <summary>
	/// No range check here, so xIndex must lie in 0..xsize-1.
	/// </summary>
	public void GetPointAt(int xIndex, out Vector2 point) {
		point.x = xIndex * scale.x;
		point.y = hmap.GetTrueHeightAtPoint(xIndex, 0) * hmap.stepScale.y;
	}

	/// <summary>
	/// Gets the height at start line of the track
	/// </summary>
	/// <returns>The height at start line</returns>
	public float GetHeightAtStartLine() {
		return GetHeightAt(startExtent);
	}

	/// <summary>
	/// Returns an interpolated height between nearby points based on x position
	/// </summary>
	/// <returns>The interpolated height</returns>
	/// <param name="xPos">X position</param>
	public float GetInterpolatedHeightAt(float xPos) {
		// Positions within one column of the end read as 0.
		if (xPos + scale.x >= actualLength) {
			return 0;
		}

		int indexA = GetColumn(xPos);
		int indexB = indexA + 1;
		if (indexA < 0 || indexB > hmap.xsize) {
			return 0;
		}
		// Linear blend of the two neighbouring columns, e.g. xPos 4.5 gives column 2 and percent
		// (4.5 - 3.6) / 1.8 = 0.5.
		float percent = (xPos - (indexA * scale.x)) / scale.x;
		float heightA = hmap.GetTrueHeightAtPoint(indexA, 0) * scale.y;
		float heightB = hmap.GetTrueHeightAtPoint(indexB, 0) * scale.y;
		return heightA + (heightB - heightA) * percent;
	}

	/// <summary>
	/// Gets the column index at the given position
	/// </summary>
	/// <returns>The column index</returns>
	/// <param name="xPos">X position</param>
	public int GetColumn(float xPos) {
		return (int)(xPos / scale.x);
	}

	/// <summary>
	/// Finds the lowest Y coordinate on the track
	/// </summary>
	/// <returns>The lowest Y coordinate</returns>
	public float FindLowestY() {
		int lowestY = hmap.FindLowestY();
		return lowestY * scale.y;
	}

	/// <summary>
	/// Returns the plane at the given position
	/// </summary>
	/// <returns>The plane</returns>
	/// <param name="xPos">X position</param>
	public Plane2 GetPlaneAt(float xPos) {
		// Positions outside the track clamp to the first or last segment.
		int index = (int)(xPos / scale.x);
		if (index < 0) {
			index = 0;
		} else if (index > planes.Length-1) {
			index = planes.Length-1;
		}
		return planes[index];
	}

	void BuildPlanes() {
		// Segment i runs from column i to column i + 1, giving xsize - 1 planes built from raw
		// heightData scaled by stepScale.
		planes = new Plane2[hmap.xsize - 1];

		Vector2 p0, p1;

		for (int i = 0; i < hmap.xsize - 1; ++i) {
			p0.x = i * hmap.stepScale.x;
			p0.y = hmap.heightData[i] * hmap.stepScale.y;
			p1.x = (i + 1) * hmap.stepScale.x;
			p1.y = hmap.heightData[i + 1] * hmap.stepScale.y;
			planes[i].FromPoints(p0, p1);
		}
	}

	/// <summary>
	/// Returns the light color for the given xPos
	/// </summary>
	/// <returns>Color</returns>
	/// <param name="xPos">X position</param>
	public Color32 GetLightColorAt(float xPos) {
		// Needs SetupLighting to have run; indices clamp to the ends.
		int index = (int)(xPos / scale.x);
		if (index < 0) {
			index = 0;
		} else if (index > lightColors.Length - 1) {
			index = lightColors.Length - 1;
		}
		return lightColors[index];
	}

	public void GetInterpolatedLightColorAt(float xPos, out Color32 ret) {
		GetInterpolatedLightColorAt(xPos, out ret, scale.x);
	}

	public void GetInterpolatedLightColorAt(float xPos, out Color32 ret, float trackScaleX) {
		float xFloat = xPos / trackScaleX;
		int x = (int)xFloat;
		// Any position out of range, including past the last pair of columns, returns the first
		// column's color.
		if (x < 0 || x + 1 >= lightColors.Length) {
			ret = lightColors[0];
			return;
		}
		// Example: xPos 2.7 with scale 1.8 gives 1.5, half way between colors 1 and 2. Channels
		// truncate to bytes, and alpha comes from the first color.
		float percent = xFloat - x;
		Color32 color0 = lightColors[x];
		Color32 color1 = lightColors[x + 1]; 
		ret.r = (byte)(color0.r + (color1.r - color0.r) * percent);
		ret.g = (byte)(color0.g + (color1.g - color0.g) * percent);
		ret.b = (byte)(color0.b + (color1.b - color0.b) * percent);
		ret.a = color0.a;
	}

	#endregion // Public Methods
}
