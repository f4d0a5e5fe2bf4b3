// The named parts of the challenge screens' prefabs: the challenge list row with a view per state, and the list's create button.
using UnityEngine;

public static partial class GameHost
{
	/// <summary>Each view's buttons call the handler their field names (playButton: OnClickPlay) and carry a caption; the waiting and deleted views say so.</summary>
	static readonly bool challengeRowParts = Parts("PvPChallengesItem", go =>
	{
		var row = go.GetComponent(Find("PvPChallengesItem"));
		Host.Fill(row);
		var buttonType = Find("MenuButton");
		foreach (var view in go.GetComponentsInChildren<MonoBehaviour>(true))
		{
			foreach (var field in view.GetType().GetFields())
			{
				if (field.FieldType == buttonType && field.GetValue(view) is Component button)
				{
					string function = char.ToUpper(field.Name[0]) + field.Name.Substring(1, field.Name.Length - "Button".Length - 1);
					Caption(button.gameObject, buttonType, function);
					button.gameObject.AddComponent<UIButton>();
				}
			}
		}
		foreach (var sprite in new[] { "tauntBubble:taunt", "marker:new" })
		{
			foreach (var part in go.GetComponentsInChildren<Transform>(true))
				if (part.name == sprite.Split(':')[0])
					(part.GetComponent<UISprite>() ?? part.gameObject.AddComponent<UISprite>()).spriteName = sprite.Split(':')[1];
		}
		Caption(Child(go.transform.Find("waiting/waitingNode").gameObject, "waitingLabel"), null, "Waiting for the opponent");
		Caption(Child(go.transform.Find("deleted").gameObject, "deletedLabel"), null, "Deleted by the opponent");
		Caption(go.transform.Find("inviteCategory/buttonLabel").gameObject, buttonType, "Invites");
	});

	static readonly bool challengesMenuParts = Parts("PvPChallenges", go =>
	{
		var menu = go.GetComponent(Find("PvPChallengesMenu"));
		Caption(Child(go, "createButton"), Find("MenuButton"), "Create").GetComponent<UILabel>().text = "New challenge";
		foreach (var label in new[] { "emptyLabel:No challenges yet", "offlineLabel:Offline" })
			Set(menu, label.Split(':')[0], Caption(Child(go, label.Split(':')[0]), null, label.Split(':')[1]).GetComponent<UILabel>());
	});

	/// <summary>Gives the object its caption and, with a button type, makes it a button calling OnClick + the caption.</summary>
	static GameObject Caption(GameObject go, System.Type buttonType, string text)
	{
		if (buttonType != null && go.GetComponent(buttonType) == null)
			Host.Fill(go.AddComponent(buttonType));
		if (buttonType != null)
			Set(go.GetComponent(buttonType), "functionName", text);
		(go.GetComponent<UILabel>() ?? go.AddComponent<UILabel>()).text = text;
		return go;
	}
}
