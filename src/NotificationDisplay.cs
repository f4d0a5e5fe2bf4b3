using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// A banner that drops in over the game for a while: an unlocked achievement, the daily rocket or
/// a push notification. Reset shows it (again) from the start.
/// </summary>
public abstract class Notification : MonoBehaviour
{
	[SerializeField]
	protected UILabel title;
	[SerializeField]
	protected UILabel description;

	public virtual void Reset()
	{
		gameObject.SetActive(true);
	}
}

/// <summary>
/// Shows notifications one after the other, each for a few seconds, over menus and races. Each kind
/// is made once from its prefab ("AchievementNotification", "DailyRocketNotification",
/// "PushNotification") and reused.
/// </summary>
public class NotificationDisplay : MonoSingleton<NotificationDisplay>
{
	private const float showTime = 4f;

	private readonly Queue<Action> waiting = new Queue<Action>();
	private readonly Dictionary<Type, Notification> notifications = new Dictionary<Type, Notification>();
	private Notification showing;
	private float hideTime;

	public void ShowAchievement(Achievements.Achievement achievement)
	{
		waiting.Enqueue(() =>
		{
			AchievementNotification notification = Get<AchievementNotification>("AchievementNotification");
			if (notification != null)
			{
				notification.SetAchievement(achievement);
				Show(notification);
			}
		});
	}

	public void ShowDailyRocket(string text, string subText)
	{
		waiting.Enqueue(() =>
		{
			DailyRocket notification = Get<DailyRocket>("DailyRocketNotification");
			if (notification != null)
			{
				notification.SetText(text, subText);
				Show(notification);
			}
		});
	}

	/// <summary>The sender's picture is shown when it is among the saved social pictures.</summary>
	public void ShowPushNotification(string text, string userId, Action<PushNotification> buttonAction)
	{
		waiting.Enqueue(() =>
		{
			PushNotification notification = Get<PushNotification>("PushNotification");
			if (notification != null)
			{
				notification.SetPushNotification(text, buttonAction, LoadPicture(userId));
				Show(notification);
			}
		});
	}

	private static Texture2D LoadPicture(string userId)
	{
		string path = string.IsNullOrEmpty(userId) ? null : Path.Combine(Paths.SocialPicturesPathNoCreate, userId + ".png");
		if (path == null || !File.Exists(path))
		{
			return null;
		}
		Texture2D texture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
		return texture.LoadImage(File.ReadAllBytes(path)) ? texture : null;
	}

	private T Get<T>(string prefabName) where T : Notification
	{
		Notification notification;
		if (!notifications.TryGetValue(typeof(T), out notification) || notification == null)
		{
			GameObject prefab = GameResources.LoadPrefab(prefabName);
			if (prefab == null)
			{
				Debug.LogWarning("No notification prefab named " + prefabName);
				return null;
			}
			GameObject go = (GameObject)Instantiate(prefab);
			go.name = prefabName;
			GameObjectTools.AddChild(transform, go.transform);
			notification = notifications[typeof(T)] = go.GetComponent<T>();
		}
		return (T)notification;
	}

	private void Show(Notification notification)
	{
		if (showing != null && showing != notification)
		{
			showing.gameObject.SetActive(false);
		}
		notification.Reset();
		showing = notification;
		hideTime = Time.realtimeSinceStartup + showTime;
	}

	private void Update()
	{
		if (showing != null)
		{
			if (Time.realtimeSinceStartup < hideTime)
			{
				return;
			}
			showing.gameObject.SetActive(false);
			showing = null;
		}
		if (waiting.Count > 0)
		{
			waiting.Dequeue()();
		}
	}
}
