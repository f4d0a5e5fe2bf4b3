using Drasania.Net;
using UnityEngine;

/// <summary>
/// Base of the jam menus: finds a round's event and dresses the menu in it (the event's background
/// and, when asked, its bar sprite "jam_menu_bar" at the top of the menu), again once the event's
/// files have arrived.
/// </summary>
public abstract class JamMenu : Menu
{
	private CachedJamEvent shownEvent;
	private bool createEventMenuBar;
	private bool isEventShown;
	private UISprite eventMenuBar;

	/// <summary>
	/// The current event for the current round; an earlier round's own event, or null when it had
	/// none.
	/// </summary>
	public static CachedJamEvent GetEvent(JamRound jamRound, bool isCurrentRound)
	{
		JamEventManager jamEventManager = MonoSingleton<TurboNet>.instance.jamEventManager;
		if (isCurrentRound)
		{
			return jamEventManager.cachedCurrentEvent;
		}
		return jamRound == null || string.IsNullOrEmpty(jamRound.eventId) ? null : jamEventManager.GetCachedEvent(jamRound.eventId);
	}

	protected void SetupEvent(CachedJamEvent evnt, bool createEventMenuBar)
	{
		shownEvent = evnt;
		this.createEventMenuBar = createEventMenuBar;
		ShowEvent();
	}

	private void ShowEvent()
	{
		JamEventManager jamEventManager = MonoSingleton<TurboNet>.instance.jamEventManager;
		JamEvent evnt = shownEvent != null && shownEvent.HasItem() ? shownEvent.Get() : null;
		Texture2D background = jamEventManager.GetTexture(evnt, "jam_background");
		if (background != null)
		{
			MonoSingleton<MenuSystem>.instance.ChangeBackground(background);
		}
		else
		{
			MonoSingleton<MenuSystem>.instance.RestoreBackground();
		}
		UIAtlas atlas = createEventMenuBar ? jamEventManager.GetAtlas(evnt) : null;
		if (atlas != null && atlas.GetSprite("jam_menu_bar") != null)
		{
			if (eventMenuBar == null)
			{
				var bar = new GameObject("EventMenuBar");
				bar.layer = gameObject.layer;
				GameObjectTools.AddChild(transform, bar.transform);
				eventMenuBar = bar.AddComponent<UISprite>();
			}
			eventMenuBar.atlas = atlas;
			eventMenuBar.spriteName = "jam_menu_bar";
			eventMenuBar.gameObject.SetActive(true);
		}
		else if (eventMenuBar != null)
		{
			eventMenuBar.gameObject.SetActive(false);
		}
		isEventShown = evnt != null && jamEventManager.IsAllEventDataLoaded(evnt);
	}

	protected override void Update()
	{
		base.Update();
		if (!isEventShown && shownEvent != null && shownEvent.HasItem() && MonoSingleton<TurboNet>.instance.jamEventManager.IsAllEventDataLoaded(shownEvent.Get()))
		{
			ShowEvent();
		}
	}
}
