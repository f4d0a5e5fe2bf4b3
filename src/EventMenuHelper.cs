using Drasania.Net;

/// <summary>
/// Helpers for menus that show a jam event's art.
/// </summary>
public static class EventMenuHelper
{
	/// <summary>
	/// Puts one sprite of an event's atlas on a menu sprite once the event and its atlas are
	/// there; Poll tries again until it is done.
	/// </summary>
	public class SpriteRestore : Pollable
	{
		private readonly CachedJamEvent cachedEvent;
		private readonly UISprite sprite;
		private readonly string spriteName;

		public bool hasLoadedEvent { get; private set; }

		public SpriteRestore(CachedJamEvent cachedEvent, UISprite sprite, string spriteName)
		{
			this.cachedEvent = cachedEvent;
			this.sprite = sprite;
			this.spriteName = spriteName;
		}

		public void Poll()
		{
			if (hasLoadedEvent || cachedEvent == null || !cachedEvent.HasItem())
			{
				return;
			}
			UIAtlas atlas = MonoSingleton<TurboNet>.instance.jamEventManager.GetAtlas(cachedEvent.Get());
			if (atlas != null && atlas.GetSprite(spriteName) != null)
			{
				sprite.atlas = atlas;
				sprite.spriteName = spriteName;
				sprite.gameObject.SetActive(true);
				hasLoadedEvent = true;
			}
		}
	}
}
