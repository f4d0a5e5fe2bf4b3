/// <summary>
/// Inserts heights into the editor's track, which becomes that much longer. The heights are given
/// relative to the height just left of the insertion index, as the clipboard and the track pieces
/// keep them, so a piece follows the ground it is put on.
/// </summary>
public class AddHeightsEditEvent : EditEvent
{
	private int index = -1;
	private int[] added = new int[0];

	public AddHeightsEditEvent(string name) : base(name)
	{
	}

	public override bool isChanged
	{
		get { return added.Length > 0; }
	}

	/// <summary>
	/// Inserts before the height map index, so the heights land at index, index + 1, ...
	/// </summary>
	public void Add(int index, int[] relativeHeights)
	{
		TrackMesh mesh = trackEditor.trackMesh;
		this.index = index;
		int baseHeight = mesh.hmap.heightData[index - 1];
		added = new int[relativeHeights.Length];
		for (int i = 0; i < added.Length; i++)
		{
			added[i] = baseHeight + relativeHeights[i];
		}
		HeightEditEvent.SpliceHeights(mesh, index, 0, added);
	}

	public override void Undo()
	{
		if (isChanged)
		{
			HeightEditEvent.SpliceHeights(trackEditor.trackMesh, index, added.Length, new int[0]);
		}
	}

	public override void Redo()
	{
		if (isChanged)
		{
			HeightEditEvent.SpliceHeights(trackEditor.trackMesh, index, 0, added);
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
