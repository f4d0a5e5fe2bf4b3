// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Object
	{
		private static int lastId;
		internal int id;
		internal bool destroyed;
		private string objName = "";

		public Object()
		{
			id = ++lastId;
			Engine.Track(this);
		}

		internal Object CloneRaw()
		{
			Object copy = (Object)MemberwiseClone();
			copy.id = ++lastId;
			copy.destroyed = false;
			Engine.Track(copy);
			return copy;
		}

		public string name
		{
			get
			{
				Component c = this as Component;
				return c != null && (object)c.go != null ? c.go.objName : objName;
			}
			set
			{
				Component c = this as Component;
				if (c != null && (object)c.go != null)
				{
					c.go.objName = value;
				}
				else
				{
					objName = value;
				}
			}
		}

		public override string ToString()
		{
			return name + " (" + GetType().FullName + ")";
		}

		public override bool Equals(object other)
		{
			return (other == null || other is Object) && this == (Object)other;
		}

		public override int GetHashCode()
		{
			return id;
		}

		public static bool operator ==(Object a, Object b)
		{
			bool aNull = (object)a == null || a.destroyed;
			bool bNull = (object)b == null || b.destroyed;
			return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b)
		{
			return !(a == b);
		}

		public static implicit operator bool(Object o)
		{
			return (object)o != null && !o.destroyed;
		}

		public static void Destroy(Object obj, float t = 0f)
		{
			if ((object)obj != null)
			{
				Engine.DestroyLater(obj, t);
			}
		}

		/// <summary>
		/// The allowDestroyingAssets argument is ignored in this stub, while Unity refuses to
		/// destroy an asset unless it is true.
		/// </summary>
		public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
		{
			if ((object)obj != null)
			{
				Engine.DestroyNow(obj);
			}
		}

		/// <summary>
		/// The stub marks the root of the hierarchy even when given a child object or a child's
		/// component, while Unity warns when DontDestroyOnLoad is given a non-root object.
		/// </summary>
		public static void DontDestroyOnLoad(Object target)
		{
			GameObject go = target as GameObject ?? (target as Component)?.go;
			if ((object)go != null)
			{
				go.transform.root.gameObject.keep = true;
			}
		}

		public static Object Instantiate(Object original)
		{
			return Engine.Clone(original);
		}

		public static T Instantiate<T>(T original) where T : Object
		{
			return (T)Engine.Clone(original);
		}

		public static Object FindObjectOfType(Type type)
		{
			return Engine.FindLive(type).FirstOrDefault();
		}

		public static T FindObjectOfType<T>() where T : Object
		{
			return (T)FindObjectOfType(typeof(T));
		}

		public static Object[] FindObjectsOfType(Type type)
		{
			return Engine.FindLive(type).ToArray();
		}

		public static T[] FindObjectsOfType<T>() where T : Object
		{
			return Engine.FindLive(typeof(T)).Cast<T>().ToArray();
		}
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal Transform tr;
		internal bool self = true;
		internal bool asset;
		internal bool pending;
		internal bool keep;
		/// <summary>
		/// The layer field takes any int here, while Unity logs an error for a layer outside 0 to
		/// 31.
		/// </summary>
		public int layer;
		public bool isStatic;
		/// <summary>
		/// The tag is a plain field in this stub, so any string is stored, while Unity throws when
		/// set to a tag the project does not define.
		/// </summary>
		public string tag = "Untagged";

		public GameObject() : this("New Game Object")
		{
		}

		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			tr = new Transform();
			tr.go = this;
			this.components.Add(tr);
			Engine.Created(this);
			foreach (Type t in components)
			{
				AddComponent(t);
			}
		}

		public Transform transform { get { return tr; } }

		public GameObject gameObject { get { return this; } }

		public bool activeSelf { get { return self; } }

		public bool activeInHierarchy { get { return self && !asset && !destroyed && ((object)tr.parentTr == null || tr.parentTr.go.activeInHierarchy); } }

		public void SetActive(bool value)
		{
			if (self == value)
			{
				return;
			}
			bool was = activeInHierarchy;
			self = value;
			Engine.ActiveChanged(this, was);
		}

		public T AddComponent<T>() where T : Component
		{
			return (T)AddComponent(typeof(T));
		}

		public Component AddComponent(Type type)
		{
			foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
			{
				foreach (Type needed in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
				{
					if (needed != null && GetComponent(needed) == null)
					{
						AddComponent(needed);
					}
				}
			}
			Component c = (Component)Activator.CreateInstance(type, true);
			c.go = this;
			components.Add(c);
			Engine.Added(c);
			return c;
		}

		public T GetComponent<T>()
		{
			foreach (Component c in components)
			{
				if (c is T)
				{
					return (T)(object)c;
				}
			}
			return default(T);
		}

		public Component GetComponent(Type type)
		{
			return components.FirstOrDefault(type.IsInstanceOfType);
		}

		public T[] GetComponents<T>()
		{
			return components.OfType<T>().ToArray();
		}

		public Component[] GetComponents(Type type)
		{
			return components.Where(type.IsInstanceOfType).ToArray();
		}

		public T GetComponentInChildren<T>(bool includeInactive = false)
		{
			return Engine.Descendants(this, includeInactive).SelectMany(g => g.components).OfType<T>().FirstOrDefault();
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive = false)
		{
			return Engine.Descendants(this, includeInactive).SelectMany(g => g.components).OfType<T>().ToArray();
		}

		public void SendMessage(string methodName, object value = null)
		{
			Engine.Send(this, methodName, value, true);
		}

		/// <summary>The first active object with that name; "a/b" names a path from a root object.</summary>
		public static GameObject Find(string name)
		{
			string[] path = name.TrimStart('/').Split(new[] { '/' }, 2);
			foreach (GameObject g in Engine.LiveObjects())
			{
				if (g.name == path[0] && g.activeInHierarchy && (path.Length == 1 || (object)g.tr.parentTr == null))
				{
					Transform t = path.Length == 1 ? g.tr : g.tr.Find(path[1]);
					if ((object)t != null && t.go.activeInHierarchy)
					{
						return t.go;
					}
				}
			}
			return null;
		}
	}

	public class Component : Object
	{
		internal GameObject go;
		internal bool awoken;
		internal bool started;

		public GameObject gameObject { get { return go; } }

		public Transform transform { get { return go?.tr; } }

		public string tag
		{
			get { return go.tag; }
			set { go.tag = value; }
		}

		public T GetComponent<T>()
		{
			return go.GetComponent<T>();
		}

		public Component GetComponent(Type type)
		{
			return go.GetComponent(type);
		}

		public T[] GetComponents<T>()
		{
			return go.GetComponents<T>();
		}

		public T GetComponentInChildren<T>(bool includeInactive = false)
		{
			return go.GetComponentInChildren<T>(includeInactive);
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive = false)
		{
			return go.GetComponentsInChildren<T>(includeInactive);
		}

		public void SendMessage(string methodName, object value = null)
		{
			go.SendMessage(methodName, value);
		}
	}

	public class Behaviour : Component
	{
		private bool isEnabled = true;
		internal bool onEnableCalled;

		public bool enabled
		{
			get { return isEnabled; }
			set
			{
				if (isEnabled != value)
				{
					isEnabled = value;
					Engine.EnabledChanged(this);
				}
			}
		}

		public bool isActiveAndEnabled { get { return isEnabled && (object)go != null && go.activeInHierarchy; } }
	}

	public class MonoBehaviour : Behaviour
	{
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			if (!go.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
				return null;
			}
			return Engine.StartRoutine(this, routine);
		}

		public void Invoke(string methodName, float time)
		{
			Engine.AddInvoke(this, methodName, time);
		}

		public void CancelInvoke()
		{
			Engine.invokes.RemoveAll(i => i.target == this);
		}

		public void CancelInvoke(string methodName)
		{
			Engine.invokes.RemoveAll(i => i.target == this && i.method == methodName);
		}
	}
}
