// The track editor's and the track preview's parts: their track layer, the editor menu's title field and prefab buttons, its popups' lists.
using UnityEngine;

public static partial class GameHost
{
	static readonly bool editorParts = Parts("TrackEditor", go => Set(go.GetComponent(Find("TrackEditor")), "trackLayer", TrackLayer(go)));

	static readonly bool previewParts = Parts("TrackPreview", go => Set(go.GetComponent(Find("TrackPreview")), "trackLayer", TrackLayer(go)));

	/// <summary>A track layer whose track template has its renderer and whose near side its skirt material.</summary>
	static Component TrackLayer(GameObject parent)
	{
		var layer = Child(parent, "TrackLayer", "TrackLayer").GetComponent(Find("TrackLayer"));
		((Component)Field(layer, "trackPrefab")).gameObject.AddComponent<MeshRenderer>();
		Set((Component)Field(layer, "trackSideNearPrefab"), "skirtBaseMaterial", new Material(Shader.Find("Unlit/Color")));
		return layer;
	}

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
		Host.Prefabs["Editor/ReplayBike"] = Types("ReplayBike");
		Parts("Editor/ReplayBike", bike => Set(bike.GetComponent(Find("ReplayBike")), "dustPrefab", Resources.Load("Editor/Dust", Find("DustEmitter"))));
		Set(menu, "replayBikePrefab", Resources.Load("Editor/ReplayBike", Find("ReplayBike")));
		Set((Component)Object.FindObjectOfType(Find("TrackEditor")), "menu", menu);
	});

	// The load popup's list: rows of 60 under a 300 high panel, each row an entry with its name, highlight and select button.
	static readonly bool fileSelectParts = Parts("TrackEditorFileSelectPopup", go =>
	{
		var row = new GameObject("Row");
		var entry = Child(row, "Entry", "TrackEditorFileSelectEntry").GetComponent(Find("TrackEditorFileSelectEntry"));
		Set((Component)Field(entry, "button"), "functionName", "SelectEntry");
		var list = Child(go, "List", "UIPanel");
		list.GetComponent<UIPanel>().baseClipRegion = new Vector4(0, 0, 400, 300);
		var scroll = list.AddComponent(Find("InfiniteScroll"));
		Set(scroll, "cellSize", new Vector2(400, 60));
		Set(scroll, "arrangement", UIGrid.Arrangement.Vertical);
		Set(scroll, "itemTemplate", row);
		row.transform.parent = list.transform;
		Set(go.GetComponent(Find("TrackEditorFileSelect")), "infiniteScroll", scroll);
	});

	// The track options' environment drop-down list.
	static readonly bool trackOptionsParts = Parts("TrackEditorTrackOptionsPopup", go =>
		Set(go.GetComponent(Find("TrackEditorTrackOptionsPopup")), "envDropDownList", Child(go, "Environment", "DropDownList").GetComponent(Find("DropDownList"))));

	static object Field(Component c, string field)
	{
		return c.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetValue(c);
	}
}
