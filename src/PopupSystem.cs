/*
 * Keeps a stack of popups above the menus, loads popup prefabs by name, and pushes or pops them
 * through a MenuStack. Each push or pop turns popup input off and marks a transition, and the
 * stack's finished-transition event turns both back. Popups receive input only through
 * popupCamera, which is on when input is enabled and MasterInput does not block popups. MenuSystem
 * is asked to recheck its own input after each push and when the stack becomes empty.
 */
using Drasania.Radio;
using UnityEngine;

[RequireComponent(typeof(MenuStack))]
public class PopupSystem : MonoSingleton<PopupSystem>
{
	[SerializeField]
	private UICamera popupCamera;
	[SerializeField]
	private GameObject background;

	private bool m_inputEnabled = true;
	private bool isTransitioning;
	
	public MenuStack menuStack { get; protected set; }

	protected override void Init()
	{
		menuStack = GetComponent<MenuStack>();
		menuStack.onFinishedTransition += OnFinishedTransition;

        gameObject.SetActive(false);
        background.SetActive(true);

        UpdateInputEnabledState();
	}

	public T CreatePopup<T>(string name) where T : Popup
	{
		var prefab = GameResources.LoadPrefab(name);
		var go = Instantiate(prefab) as GameObject;
		go.name = prefab.name;
        var popup = go.GetComponent<T>();
		return popup;
	}

    public void Push(string name) {
        var popup = this.CreatePopup<Popup>(name);
        this.Push(popup);
    }

    public void Push(params Popup[] popups) {
        this.Push(null, popups);
    }


    public void Push(System.Action<Popup> onPushFinished, params Popup[] popups)
	{
		inputEnabled = false;

		// The empty callback is set when pushing onto an empty stack, so MenuSystem rechecks its
		// input once all popups have closed.
		if (menuStack.IsEmpty())
		{
			menuStack.onBecomeEmptyDelegate = AllPopupsDisappeared;
		}

		isTransitioning = true;

		menuStack.Push(m => {
            if (onPushFinished != null) {
                onPushFinished((Popup)m);
            }
		}, popups);

		MonoSingleton<MenuSystem>.instance.UpdateInputEnabledState();
	}

	public void Pop(System.Action<Popup> onPopFinished = null)
	{
		inputEnabled = false;
		isTransitioning = true;

		System.Action<Menu> onFinished = m =>
		{
            if (onPopFinished != null) {
                onPopFinished((Popup)m);
            }
        };

		menuStack.Pop(onFinished);
	}

	public Popup Peek()
	{
		var menu = menuStack.Peek();
		return (menu as Popup);
	}

	public bool IsEmpty()
	{
		return menuStack.IsEmpty();
	}

	public bool IsActive()
	{
		return gameObject.activeSelf;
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

	public void UpdateInputEnabledState()
	{
		// If either flag is off, the popup camera is disabled, so the popup UI gets no input
		// during a transition or while popups block all input.
		var enabled = m_inputEnabled && !MasterInput.popupBlocksAllInput;
		popupCamera.enabled = enabled;
	}

	private void OnFinishedTransition()
	{
		inputEnabled = true;
		isTransitioning = false;
	}

	private void AllPopupsDisappeared()
	{
		MonoSingleton<MenuSystem>.instance.UpdateInputEnabledState();
	}

	public bool IsTransitioning()
	{
		return isTransitioning;
	}
}
