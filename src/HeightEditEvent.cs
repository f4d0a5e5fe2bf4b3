using System.Collections.Generic;

/// <summary>
/// Changes single heights of the editor's track. Each index remembers its height from before the
/// first change and after the last, in height map units, so Undo and Redo restore them exactly.
/// </summary>
public class HeightEditEvent : EditEvent
{
	private readonly Dictionary<int, int> before = new Dictionary<int, int>();
	private readonly Dictionary<int, int> after = new Dictionary<int, int>();

	public HeightEditEvent(string name) : base(name)
	{
	}

	public override bool isChanged
	{
		get
		{
			foreach (KeyValuePair<int, int> pair in before)
			{
				if (after[pair.Key] != pair.Value)
				{
					return true;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Sets the height at a height map index to a world height; the mesh is rebuilt around it and
	/// shown after ApplyMeshChanges.
	/// </summary>
	public void Edit(int index, float height)
	{
		TrackMesh mesh = trackEditor.trackMesh;
		if (!before.ContainsKey(index))
		{
			before[index] = mesh.hmap.heightData[index];
		}
		mesh.SetHeight(index, height);
		mesh.UpdateMeshAt(index);
		after[index] = mesh.hmap.heightData[index];
	}

	public void ApplyMeshChanges()
	{
		trackEditor.trackMesh.ApplyChanges();
	}

	public override void Undo()
	{
		Restore(before);
	}

	public override void Redo()
	{
		Restore(after);
	}

	private void Restore(Dictionary<int, int> heights)
	{
		TrackMesh mesh = trackEditor.trackMesh;
		foreach (KeyValuePair<int, int> pair in heights)
		{
			mesh.SetHeight(pair.Key, pair.Value * mesh.scale.y);
			mesh.UpdateMeshAt(pair.Key);
		}
	}

	public override void BeginEdit()
	{
	}

	/// <summary>
	/// Shows the changes and has the editor warn when the track left its height limits.
	/// </summary>
	public override void EndEdit()
	{
		TrackEditor editor = trackEditor;
		editor.trackMesh.ApplyChanges();
		editor.IsTrackWithinBounds();
	}

	/// <summary>
	/// Replaces removeCount heights at a height map index with the given heights and rebuilds the
	/// whole mesh, as the track's length changes.
	/// </summary>
	internal static void SpliceHeights(TrackMesh mesh, int index, int removeCount, int[] insert)
	{
		int[] old = mesh.hmap.heightData;
		int[] heights = new int[old.Length - removeCount + insert.Length];
		System.Array.Copy(old, 0, heights, 0, index);
		System.Array.Copy(insert, 0, heights, index, insert.Length);
		System.Array.Copy(old, index + removeCount, heights, index + insert.Length, old.Length - index - removeCount);
		mesh.SetHeights(heights);
		mesh.BuildDriveAreaVertices();
		mesh.ApplyChanges();
	}
}
