/// <summary>
/// Base class for stacked popup screens. Back, Escape and the Brake button pop the top popup from
/// PopupSystem instead of switching menus, and none of these keys are read while a scene loads,
/// while the popup stack is empty, or while either system is transitioning.
/// </summary>
public class Popup : Menu
{
	// Use this for initialization
	protected override void Start() {
		addBackButton = false;
		base.Start();
		var adjustDynamicPerspective = GetComponentInChildren<AdjustDynamicPerspective>();
		if(adjustDynamicPerspective != null && addDynamicPerspectiveAdjustment)
		{
			adjustDynamicPerspective.adjustmentScale = new UnityEngine.Vector2(30.0f, 30.5f);
		}
	}

	protected override void OnClickBack()
	{
		MonoSingleton<PopupSystem>.instance.Pop();
	}

	protected override void DoBack()
	{
		MonoSingleton<PopupSystem>.instance.Pop();
	}

	protected override void DoContextMenu()
	{
	}

	protected override void Update() {
		if(!SceneLoader.isLoading &&
		   !MonoSingleton<PopupSystem>.instance.IsEmpty() &&
		   !MonoSingleton<PopupSystem>.instance.IsTransitioning() &&
		   !MonoSingleton<MenuSystem>.instance.IsTransitioning()
		){
				if (UnityEngine.Input.GetKeyUp(UnityEngine.KeyCode.Escape))
				{	
					DoBack();
				}
				else if(UnityEngine.Input.GetKeyUp(UnityEngine.KeyCode.Menu)) {
					DoContextMenu();
				}

				// The Brake button is checked on its own, apart from the key branch above, and
				// also backs out.
				if (Drasania.Input.GetButtonUp("Brake"))
				{
					DoBack();
				}
			}
		}
	}
