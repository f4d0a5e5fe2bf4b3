using UnityEngine;

/// <summary>
/// Base of the game's one-of-a-kind components. The first read of instance adopts an object of T
/// already in the scene, or else builds one (from the Resources prefab named after T when there is
/// one) and keeps it across scene loads. instance is set before Init runs.
/// </summary>
public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>, new()
{
	private static T s_instance;
	private bool isInitialized;

	public static T instance
	{
		get
		{
			if (s_instance == null)
			{
				T found = (T)FindObjectOfType(typeof(T));
				if (found != null)
				{
					Adopt(found);
				}
				else
				{
					CreateSingleton();
				}
			}
			return s_instance;
		}
	}

	/// <summary>
	/// The current instance, or null; never creates one.
	/// </summary>
	public static T weakInstance
	{
		get { return s_instance == null ? null : s_instance; }
	}

	public static bool hasInstance
	{
		get { return s_instance != null; }
	}

	public static void EnsureExistance()
	{
		T unused = instance;
	}

	public static T CreateSingleton()
	{
		if (s_instance != null)
		{
			return s_instance;
		}

		GameObject go;
		GameObject prefab = Resources.Load(typeof(T).Name) as GameObject;
		if (prefab != null)
		{
			go = (GameObject)Instantiate(prefab);
			go.name = typeof(T).Name;
		}
		else
		{
			go = new GameObject(typeof(T).Name);
		}
		DontDestroyOnLoad(go);

		T component = go.GetComponent<T>();
		if (component == null)
		{
			component = go.AddComponent<T>();
		}
		Adopt(component);
		return s_instance;
	}

	private static void Adopt(T candidate)
	{
		if (s_instance == null)
		{
			s_instance = candidate;
		}
		if (s_instance == candidate && !candidate.isInitialized)
		{
			candidate.isInitialized = true;
			candidate.Init();
		}
	}

	protected virtual void Awake()
	{
		if (s_instance != null && s_instance != this)
		{
			Debug.LogWarning("Second " + typeof(T).Name + " found on " + name + "; keeping the first one.");
			Destroy(this);
			return;
		}
		Adopt((T)this);
	}

	protected virtual void Init()
	{
	}

	protected virtual void OnDestroy()
	{
		if (s_instance == this)
		{
			s_instance = null;
		}
	}
}
