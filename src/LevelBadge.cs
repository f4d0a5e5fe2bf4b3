using UnityEngine;

/// <summary>A player's level, paragon and progress to the next level, made from the "LevelBadge" prefab.</summary>
public class LevelBadge : MonoBehaviour
{
	[SerializeField]
	private UILabel levelLabel;
	[SerializeField]
	private UILabel paragonLabel;
	[SerializeField]
	private UISprite progressBar;

	/// <summary>A new badge, or null when the prefab can't be loaded.</summary>
	public static LevelBadge Instantiate()
	{
		GameObject prefab = GameResources.LoadPrefab("LevelBadge");
		if (prefab == null)
		{
			return null;
		}
		GameObject go = (GameObject)Object.Instantiate(prefab);
		go.name = prefab.name;
		return go.GetComponent<LevelBadge>();
	}

	/// <summary>levelProgress is the share (0..1) of the way to the next level; layer is set on the whole badge.</summary>
	public void Set(long level, long paragon, double levelProgress, int layer)
	{
		levelLabel.text = level.ToString();
		paragonLabel.text = paragon > 0 ? paragon.ToString() : string.Empty;
		paragonLabel.gameObject.SetActive(paragon > 0);
		progressBar.fillAmount = Mathf.Clamp01((float)levelProgress);
		GameObjectTools.SetLayer(gameObject, layer);
	}
}
