using UnityEngine;

/// <summary>
/// One thing in the pits (a bike or a reward to equip). Its buttons send their clicks to it; pits
/// is the menu showing it.
/// </summary>
public abstract class PitsItem : ClickTarget
{
	[HideInInspector]
	public string id;
	[HideInInspector]
	public Pits pits;

	public abstract bool isUnlocked { get; }
}

/// <summary>One requirement row of a reward: a cup, lit when the requirement is met.</summary>
public class PitsItemCup : MonoBehaviour
{
	public GameObject cupEnabled;
	public GameObject cupDisabled;
}
