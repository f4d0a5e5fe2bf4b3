using UnityEngine;

/// <summary>
/// A screen on the menu stack (popups are menus on the popup stack). The stack calls OnEnter when
/// the menu comes on top and OnExit when it is covered or removed. While it is the top menu and no
/// popup, load or transition is going on, Escape and Brake go back, the Menu key opens the context
/// menu and Accelerate moves on to the next menu.
/// </summary>
public abstract class Menu : ClickTarget
{
	public bool addBackButton = true;
	public bool addDynamicPerspectiveAdjustment = true;
	public bool enableMenuAnimations = true;
	public bool deactivateOnPushOut = true;
	public bool destroyOnPopOut = true;
	/// <summary>Delay of the incoming menu's animation when this menu is pushed out.</summary>
	public float nextMenuAnimationDelay = 0f;
	/// <summary>Delay of the revealed menu's animation when this menu is popped.</summary>
	public float prevMenuAnimationDelay = 0f;
	/// <summary>Run by the stack right after this menu is popped.</summary>
	public System.Action onPop;

	/// <summary>The back button added by Start ("BackButton" prefab, else a bare MenuButton).</summary>
	protected GameObject backButton;

	/// <summary>One back/next action per frame, so a menu revealed by it doesn't act on the same key.</summary>
	private static int lastInputFrame = -1;

	protected virtual void Start()
	{
		if (addBackButton && backButton == null)
		{
			CreateBackButton();
		}
		if (addDynamicPerspectiveAdjustment && GetComponentInChildren<AdjustDynamicPerspective>(true) == null)
		{
			gameObject.AddComponent<AdjustDynamicPerspective>();
		}
	}

	/// <summary>The "BackButton" prefab (else a bare object) with its MenuButton calling OnClickBack.</summary>
	protected void CreateBackButton()
	{
		GameObject prefab = GameResources.LoadPrefab("BackButton");
		backButton = prefab != null ? (GameObject)Instantiate(prefab) : new GameObject();
		backButton.name = "BackButton";
		GameObjectTools.AddChild(transform, backButton.transform);
		MenuButton button = backButton.GetComponentInChildren<MenuButton>(true);
		AddButton(button != null ? button.gameObject : backButton, "Back");
	}

	protected virtual void Update()
	{
		MenuSystem menuSystem = MonoSingleton<MenuSystem>.instance;
		if (SceneLoader.isLoading || lastInputFrame == Time.frameCount || menuSystem.Peek() != this
			|| !menuSystem.inputEnabled || menuSystem.IsTransitioning()
			|| (MonoSingleton<PopupSystem>.hasInstance && !MonoSingleton<PopupSystem>.instance.IsEmpty()))
		{
			return;
		}

		if (Input.GetKeyUp(KeyCode.Escape) || Drasania.Input.GetButtonUp("Brake"))
		{
			lastInputFrame = Time.frameCount;
			DoBack();
		}
		else if (Input.GetKeyUp(KeyCode.Menu))
		{
			lastInputFrame = Time.frameCount;
			DoContextMenu();
		}
		else if (Drasania.Input.GetButtonUp("Accelerate"))
		{
			lastInputFrame = Time.frameCount;
			DoNextMenu();
		}
	}

	public virtual void OnEnter()
	{
	}

	public virtual void OnExit()
	{
	}

	/// <summary>The back button's handler: leaves this menu.</summary>
	protected virtual void OnClickBack()
	{
		MonoSingleton<MenuSystem>.instance.Pop();
	}

	/// <summary>The back key's: leaves this menu too (subclasses call either base from the other's override).</summary>
	protected virtual void DoBack()
	{
		MonoSingleton<MenuSystem>.instance.Pop();
	}

	protected virtual void DoContextMenu()
	{
	}

	protected virtual void DoNextMenu()
	{
	}

	/// <summary>Called after a stashed menu is rebuilt and its [RestoreFromStash] fields are set.</summary>
	public virtual void StashRestore()
	{
	}

	/// <summary>The first descendant with this name, searched depth first (inactive ones too).</summary>
	protected Transform FindTransform(string name)
	{
		return FindTransform(transform, name);
	}

	private static Transform FindTransform(Transform parent, string name)
	{
		for (int i = 0; i < parent.childCount; i++)
		{
			Transform child = parent.GetChild(i);
			Transform found = child.name == name ? child : FindTransform(child, name);
			if (found != null)
			{
				return found;
			}
		}
		return null;
	}
}
