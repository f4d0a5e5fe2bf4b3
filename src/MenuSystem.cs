using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The screen twin of PopupSystem: the menu stack, the camera that takes the menus' input and the
/// menu background. Menus are made from their prefab by name (CreateMenu) and pushed; input is off
/// while a push or pop is under way, while a popup is shown and while popups block all input.
/// </summary>
[RequireComponent(typeof(MenuStack))]
public class MenuSystem : MonoSingleton<MenuSystem>
{
	[SerializeField]
	private UICamera menuCamera;
	[SerializeField]
	private UITexture background;

	private bool m_inputEnabled = true;
	private bool isTransitioning;
	private bool isBackgroundChanged;
	private Texture defaultBackground;

	public MenuStack menuStack { get; protected set; }

	public int Count
	{
		get { return menuStack.Count; }
	}

	/// <summary>Fires once when the stack has emptied, then clears itself.</summary>
	public MenuStack.OnBecomeEmptyDelegate onBecomeEmptyDelegate
	{
		get { return menuStack.onBecomeEmptyDelegate; }
		set { menuStack.onBecomeEmptyDelegate = value; }
	}

	protected override void Init()
	{
		menuStack = GetComponent<MenuStack>();
		menuStack.onFinishedTransition += OnFinishedTransition;
		if (string.IsNullOrEmpty(menuStack.stashIdentifier))
		{
			menuStack.stashIdentifier = "Menus";
		}

		// Like the popup system, the object is off while the stack is empty.
		gameObject.SetActive(false);
		UpdateInputEnabledState();
	}

	/// <summary>
	/// Instantiates the menu prefab with this name (the type's name by default) at the scene root;
	/// pushing moves it under the stack's anchor. addBackButton, when given, overrides the prefab's.
	/// </summary>
	public T CreateMenu<T>(string name = null, bool? addBackButton = null) where T : Menu
	{
		name = name ?? typeof(T).Name;
		GameObject prefab = GameResources.LoadPrefab(name);
		if (prefab == null)
		{
			Debug.LogError("No menu prefab named " + name);
			return null;
		}
		GameObject go = (GameObject)Instantiate(prefab);
		// The stash recreates menus from this name.
		go.name = name;
		T menu = go.GetComponent<T>();
		if (menu == null)
		{
			Debug.LogError("Menu prefab " + name + " has no " + typeof(T).Name);
			Destroy(go);
			return null;
		}
		if (addBackButton.HasValue)
		{
			menu.addBackButton = addBackButton.Value;
		}
		return menu;
	}

	public void Push(params string[] names)
	{
		var menus = new List<Menu>();
		foreach (string name in names)
		{
			menus.Add(CreateMenu<Menu>(name));
		}
		Push((Action<Menu>)null, menus.ToArray());
	}

	public void Push(params Menu[] menus)
	{
		Push((Action<Menu>)null, menus);
	}

	public void Push(List<Menu> menus)
	{
		Push((Action<Menu>)null, menus.ToArray());
	}

	/// <summary>The last menu ends up on top; onPushFinished gets it once its animation is done.</summary>
	public void Push(Action<Menu> onPushFinished, params Menu[] menus)
	{
		menus = Array.FindAll(menus, m => m != null);
		if (menus.Length == 0)
		{
			Debug.LogError("Nothing to push on the menu stack.");
			return;
		}
		inputEnabled = false;
		isTransitioning = true;
		Whoosh(menus[menus.Length - 1]);
		menuStack.Push(onPushFinished, menus);
	}

	public void Pop(Action<Menu> onPopFinished = null)
	{
		if (menuStack.IsEmpty())
		{
			Debug.LogWarning("Pop on an empty menu stack ignored.");
			return;
		}
		inputEnabled = false;
		isTransitioning = true;
		Whoosh(Peek());
		menuStack.Pop(onPopFinished);
	}

	/// <summary>A menu that animates in or out whooshes once.</summary>
	private static void Whoosh(Menu menu)
	{
		if (menu.enableMenuAnimations)
		{
			MonoSingleton<GameSoundManager>.instance.PlayMenuWoosh();
		}
	}

	/// <summary>
	/// Pops until a menu of exactly type T is on top; false, popping nothing, when there is none.
	/// </summary>
	public bool PopUntil<T>(Action<Menu> onFinished = null) where T : Menu
	{
		bool willPop = !IsEmpty() && Peek().GetType() != typeof(T);
		if (willPop)
		{
			inputEnabled = false;
			isTransitioning = true;
		}
		int menusPopped;
		bool found = menuStack.PopUntil<T>(out menusPopped, onFinished);
		if (willPop && !found)
		{
			OnFinishedTransition();
		}
		else if (willPop)
		{
			Whoosh(Peek());
		}
		return found;
	}

	public Menu Peek()
	{
		return menuStack.Peek();
	}

	public bool IsEmpty()
	{
		return menuStack.IsEmpty();
	}

	public bool IsActive()
	{
		return gameObject.activeSelf;
	}

	/// <summary>Puts the menu, inactive and not entered, at this place from the bottom (0).</summary>
	public void Insert(Menu menu, int stackPosition)
	{
		menu.gameObject.SetActive(false);
		GameObjectTools.AddChild(menuStack.anchor.transform, menu.transform);
		menuStack.Insert(menu, stackPosition);
	}

	public void Remove<T>() where T : Menu
	{
		menuStack.Remove<T>();
	}

	public void Collapse()
	{
		menuStack.Collapse();
	}

	public void Stash()
	{
		menuStack.Stash();
	}

	/// <summary>Rebuilds and pushes the stashed menus, or the main menu when nothing is stashed.</summary>
	public void StashPop()
	{
		menuStack.PopStash();
	}

	/// <summary>The stash itself (an empty one when nothing is stashed), so callers can edit it.</summary>
	public List<StashedMenu> GetStashedMenus()
	{
		MenuStackStash stash = MenuStackStash.GetStash(menuStack.stashIdentifier);
		if (stash.storedMenus == null)
		{
			stash.Stash(new Stack<Menu>());
		}
		return stash.storedMenus;
	}

	/// <summary>
	/// Starts the stack with the scene's own menu: the first menu under the anchor, else the first
	/// active non-popup menu of the scene, which is moved under the anchor.
	/// </summary>
	public void StartWithFirstChildMenu()
	{
		Transform anchor = menuStack.anchor.transform;
		Menu menu = null;
		for (int i = 0; menu == null && i < anchor.childCount; i++)
		{
			menu = anchor.GetChild(i).GetComponent<Menu>();
		}
		if (menu == null)
		{
			menu = Array.Find(FindObjectsOfType<Menu>(), m => !(m is Popup) && !IsUnder(m.transform, transform));
			if (menu == null)
			{
				Debug.LogWarning("No menu to start the menu stack with.");
				return;
			}
			GameObjectTools.AddChild(anchor, menu.transform);
		}
		menuStack.StartWithExistingMenu(menu);
		UpdateInputEnabledState();
	}

	private static bool IsUnder(Transform t, Transform ancestor)
	{
		for (; t != null; t = t.parent)
		{
			if (t == ancestor)
			{
				return true;
			}
		}
		return false;
	}

	public bool IsTransitioning()
	{
		return isTransitioning;
	}

	public bool inputEnabled
	{
		get { return m_inputEnabled; }
		set
		{
			m_inputEnabled = value;
			UpdateInputEnabledState();
		}
	}

	/// <summary>The menu camera takes input only when enabled, no popup is shown and popups don't block everything.</summary>
	public void UpdateInputEnabledState()
	{
		bool popupShown = MonoSingleton<PopupSystem>.hasInstance && !MonoSingleton<PopupSystem>.instance.IsEmpty();
		if (menuCamera != null)
		{
			menuCamera.enabled = m_inputEnabled && !popupShown && !MasterInput.popupBlocksAllInput;
		}
	}

	/// <summary>Shows this texture behind the menus until RestoreBackground.</summary>
	public void ChangeBackground(Texture texture)
	{
		if (background == null || texture == null)
		{
			return;
		}
		if (!isBackgroundChanged)
		{
			defaultBackground = background.mainTexture;
			isBackgroundChanged = true;
		}
		background.mainTexture = texture;
	}

	public void RestoreBackground()
	{
		if (isBackgroundChanged)
		{
			background.mainTexture = defaultBackground;
			isBackgroundChanged = false;
		}
	}

	/// <summary>
	/// Before another scene loads: the menus belong to the scene being left, so they go with it (this
	/// system may outlive the scene). The stash is kept.
	/// </summary>
	internal void DropAllMenus()
	{
		menuStack.Collapse();
		if (!menuStack.IsEmpty())
		{
			menuStack.Remove<Menu>();
		}
		Transform anchor = menuStack.anchor.transform;
		for (int i = 0; i < anchor.childCount; i++)
		{
			Destroy(anchor.GetChild(i).gameObject);
		}
		onBecomeEmptyDelegate = null;
		isTransitioning = false;
		RestoreBackground();
		gameObject.SetActive(false);
		inputEnabled = true;
	}

	private void OnFinishedTransition()
	{
		inputEnabled = true;
		isTransitioning = false;
	}
}
