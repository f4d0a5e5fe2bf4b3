/// <summary>
/// Removes a range of heights from the editor's track, which becomes that much shorter. Undo puts
/// the removed heights back at the same index.
/// </summary>
public class DeleteSelectionEditEvent : EditEvent
{
	private int index = -1;
	private int[] removed = new int[0];

	public DeleteSelectionEditEvent(string name) : base(name)
	{
	}

	public override bool isChanged
	{
		get { return removed.Length > 0; }
	}

	/// <summary>
	/// Deletes the height map indices from left to right, both included. At least one editable
	/// height is always kept.
	/// </summary>
	public void Delete(int left, int right)
	{
		TrackMesh mesh = trackEditor.trackMesh;
		int last = mesh.startExtent + mesh.data.heights.Length - 1;
		left = System.Math.Max(left, mesh.startExtent);
		right = System.Math.Min(right, last);
		if (right - left + 1 >= mesh.data.heights.Length)
		{
			right = last - 1;
		}
		if (right < left)
		{
			return;
		}
		index = left;
		removed = new int[right - left + 1];
		System.Array.Copy(mesh.hmap.heightData, left, removed, 0, removed.Length);
		HeightEditEvent.SpliceHeights(mesh, index, removed.Length, new int[0]);
	}

	public override void Undo()
	{
		if (isChanged)
		{
			HeightEditEvent.SpliceHeights(trackEditor.trackMesh, index, 0, removed);
		}
	}

	public override void Redo()
	{
		if (isChanged)
		{
			HeightEditEvent.SpliceHeights(trackEditor.trackMesh, index, removed.Length, new int[0]);
		}
	}

	public override void BeginEdit()
	{
	}

	public override void EndEdit()
	{
		trackEditor.IsTrackWithinBounds();
	}
}
