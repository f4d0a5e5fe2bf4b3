/// <summary>
/// Render queues of the race scenery layers. The far doodads draw just after the far track side
/// (2461) and the near ones just after the near cliff (3067), so each sits in front of its side.
/// </summary>
public enum GameRenderQueue
{
	DoodadLayerFar = 2462,
	DoodadLayerNear = 3068,
}
