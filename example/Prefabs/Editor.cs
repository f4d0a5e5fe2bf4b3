// The track editor scene's parts: the editor's track layer and the menu's title field, tooltip and prefab buttons.
using UnityEngine;

public static partial class GameHost
{
	static readonly bool editorParts = Parts("TrackEditor", go =>
	{
		var layer = Child(go, "TrackLayer", "TrackLayer").GetComponent(Find("TrackLayer"));
		((Component)Field(layer, "trackPrefab")).gameObject.AddComponent<MeshRenderer>();
		Set((Component)Field(layer, "trackSideNearPrefab"), "skirtBaseMaterial", new Material(Shader.Find("Unlit/Color")));
		Set(go.GetComponent(Find("TrackEditor")), "trackLayer", layer);
	});

	static readonly bool editorMenuParts = Parts("TrackEditorMenu", go =>
	{
		var menu = go.GetComponent(Find("TrackEditorMenu"));
		var title = Child(go, "Title", "UILabel").GetComponent<UILabel>();
		var input = Child(go, "TitleInput", "UIInput").GetComponent<UIInput>();
		input.label = title;
		Set(menu, "title", title);
		Set(menu, "titleInput", input);
		var buttons = System.Array.CreateInstance(Find("TrackPrefabButton"), 4);
		for (int i = 0; i < buttons.Length; i++)
			buttons.SetValue(Child(go, "Prefab" + i, "UnityEngine.LineRenderer", "UIButton", "TrackPrefabButton").GetComponent(Find("TrackPrefabButton")), i);
		Set(menu, "prefabButtons", buttons);
		Set((Component)Object.FindObjectOfType(Find("TrackEditor")), "menu", menu);
	});

	// The editor's environment atlas: the track side sprites its environment file names.
	static readonly bool editorAtlasParts = Parts("Atlases/mountain", go =>
	{
		var atlas = go.GetComponent<UIAtlas>();
		atlas.spriteMaterial = new Material(Shader.Find("Unlit/Transparent Colored")) { mainTexture = new Texture2D(1024, 1024) };
		foreach (var name in new[] { "mountain_side_back_00", "mountain_side_back_01", "mountain_side_front_00", "mountain_side_front_01" })
			atlas.spriteList.Add(new UISpriteData { name = name, x = atlas.spriteList.Count * 256, width = 256, height = 128 });
	});

	static object Field(Component c, string field)
	{
		return c.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetValue(c);
	}
}
