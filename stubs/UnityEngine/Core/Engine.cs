// Stand-in for the Unity engine's player loop: lifecycle messages, frames, coroutines, Invoke, destruction, Instantiate, scenes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public sealed class WaitForSeconds
	{
		internal readonly float seconds;

		public WaitForSeconds(float seconds)
		{
			this.seconds = seconds;
		}
	}

	public sealed class WaitForEndOfFrame
	{
	}

	public sealed class Coroutine
	{
		internal MonoBehaviour owner;
		internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		internal object wait;
		internal int waitFrame;
		internal float waitUntil;
		internal bool done;
		internal List<Coroutine> waiters;

		internal Coroutine()
		{
		}
	}

	internal sealed class InvokeCall
	{
		public MonoBehaviour target;
		public string method;
		public float due;
		public long order;
	}

	internal static class Engine
	{
		private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		private static readonly List<WeakReference<Object>> tracked = new List<WeakReference<Object>>();
		private static int trackLimit = 4096;
		internal static readonly List<GameObject> live = new List<GameObject>();
		private static readonly List<Component> ticking = new List<Component>();
		internal static readonly List<InvokeCall> invokes = new List<InvokeCall>();
		private static readonly List<Coroutine> routines = new List<Coroutine>();
		private static readonly List<KeyValuePair<Object, float>> doomed = new List<KeyValuePair<Object, float>>();
		private static readonly List<GameObject> suspended = new List<GameObject>();
		private static readonly Dictionary<(Type, string, Type), MethodInfo> methods = new Dictionary<(Type, string, Type), MethodInfo>();
		private static int suspend;
		internal static int assetBuild;
		private static long invokeOrder;
		internal static bool inFrame;
		private static bool loading;
		private static string pendingLevel;

		internal static void Track(Object o)
		{
			if (tracked.Count >= trackLimit)
			{
				tracked.RemoveAll(w => !w.TryGetTarget(out Object x) || x.destroyed);
				trackLimit = Math.Max(4096, tracked.Count * 2);
			}
			tracked.Add(new WeakReference<Object>(o));
		}

		internal static IEnumerable<Object> Tracked(Type type)
		{
			return tracked.Select(w => w.TryGetTarget(out Object o) ? o : null).Where(o => o != null && type.IsInstanceOfType(o)).ToArray();
		}

		internal static void Reset()
		{
			for (int pass = 0; pass < 4 && live.Count > 0; pass++)
			{
				foreach (GameObject g in live.Where(g => (object)g.tr.parentTr == null).ToArray())
				{
					DestroyNow(g);
				}
			}
			live.ForEach(g => g.destroyed = true);
			live.Clear();
			ticking.Clear();
			invokes.Clear();
			routines.Clear();
			doomed.Clear();
			suspended.Clear();
			suspend = 0;
			assetBuild = 0;
			inFrame = loading = false;
			pendingLevel = null;
		}

		// ---- lifecycle ----

		internal static void Created(GameObject g)
		{
			if (assetBuild > 0)
			{
				g.asset = true;
				return;
			}
			live.Add(g);
			if (suspend > 0)
			{
				g.pending = true;
				suspended.Add(g);
			}
		}

		internal static void Added(Component c)
		{
			if (!c.go.asset && !c.go.pending && c.go.activeInHierarchy)
			{
				Wake(c);
			}
		}

		internal static void Suspend()
		{
			suspend++;
		}

		internal static void Resume()
		{
			if (--suspend > 0)
			{
				return;
			}
			GameObject[] list = suspended.ToArray();
			suspended.Clear();
			var set = new HashSet<GameObject>(list, ReferenceEqualityComparer.Instance);
			foreach (GameObject g in list)
			{
				g.pending = false;
			}
			foreach (GameObject g in list)
			{
				if (!g.destroyed && ((object)g.tr.parentTr == null || !set.Contains(g.tr.parentTr.go)) && g.activeInHierarchy)
				{
					Activate(g);
				}
			}
		}

		private static void Wake(Component c)
		{
			if (!c.awoken)
			{
				c.awoken = true;
				if (Lifecycle(c.GetType(), "Start") != null || Lifecycle(c.GetType(), "Update") != null ||
					Lifecycle(c.GetType(), "FixedUpdate") != null || Lifecycle(c.GetType(), "LateUpdate") != null)
				{
					ticking.Add(c);
				}
				Call(c, "Awake");
			}
			Behaviour b = c as Behaviour;
			if (b != null && b.enabled && !b.onEnableCalled && !c.destroyed && c.go.activeInHierarchy)
			{
				b.onEnableCalled = true;
				Call(c, "OnEnable");
			}
		}

		private static void Activate(GameObject g)
		{
			foreach (Component c in g.components.ToArray())
			{
				if (!g.activeInHierarchy)
				{
					return;
				}
				if (!c.destroyed)
				{
					Wake(c);
				}
			}
			foreach (Transform child in g.tr.children.ToArray())
			{
				if (child.go.self && g.activeInHierarchy)
				{
					Activate(child.go);
				}
			}
		}

		private static void Deactivate(GameObject g)
		{
			foreach (Component c in g.components.ToArray())
			{
				Disable(c);
				if (c is MonoBehaviour)
				{
					StopRoutines((MonoBehaviour)c);
				}
			}
			foreach (Transform child in g.tr.children.ToArray())
			{
				if (child.go.self)
				{
					Deactivate(child.go);
				}
			}
		}

		private static void Disable(Component c)
		{
			Behaviour b = c as Behaviour;
			if (b != null && b.onEnableCalled)
			{
				b.onEnableCalled = false;
				Call(c, "OnDisable");
			}
		}

		internal static void ActiveChanged(GameObject g, bool was)
		{
			if (g.asset || g.pending || g.destroyed)
			{
				return;
			}
			bool now = g.activeInHierarchy;
			if (now && !was)
			{
				Activate(g);
			}
			else if (!now && was)
			{
				Deactivate(g);
			}
		}

		internal static void EnabledChanged(Behaviour b)
		{
			if (!b.awoken || b.destroyed || b.go.pending || !b.go.activeInHierarchy)
			{
				return;
			}
			if (b.enabled)
			{
				Wake(b);
			}
			else
			{
				Disable(b);
			}
		}

		// ---- messages ----

		internal static MethodInfo Lifecycle(Type type, string name)
		{
			return FindMethod(type, name, typeof(void));
		}

		// argType typeof(void): parameterless only; null: any one-parameter or parameterless method.
		private static MethodInfo FindMethod(Type type, string name, Type argType)
		{
			var key = (type, name, argType);
			MethodInfo found;
			if (methods.TryGetValue(key, out found))
			{
				return found;
			}
			for (Type t = type; found == null && t != null && t != typeof(Component); t = t.BaseType)
			{
				foreach (MethodInfo m in t.GetMethods(AnyInstance))
				{
					if (m.Name != name || m.IsGenericMethodDefinition)
					{
						continue;
					}
					ParameterInfo[] ps = m.GetParameters();
					if (ps.Length == 0 || (ps.Length == 1 && argType != typeof(void) && (argType == null || ps[0].ParameterType.IsAssignableFrom(argType))))
					{
						found = m;
						if (ps.Length == 1 || argType == typeof(void))
						{
							break;
						}
					}
				}
			}
			methods[key] = found;
			return found;
		}

		internal static void Call(Component c, string name)
		{
			MethodInfo m = Lifecycle(c.GetType(), name);
			if (m != null)
			{
				Run(c, m, null);
			}
		}

		private static void Run(Component c, MethodInfo m, object value)
		{
			ParameterInfo[] ps = m.GetParameters();
			object[] args = ps.Length == 0 ? null : new[] { value ?? (ps[0].ParameterType.IsValueType ? Activator.CreateInstance(ps[0].ParameterType) : null) };
			try
			{
				IEnumerator routine = m.Invoke(c, args) as IEnumerator;
				if (routine != null && c is MonoBehaviour)
				{
					((MonoBehaviour)c).StartCoroutine(routine);
				}
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException);
			}
		}

		internal static bool Send(GameObject g, string name, object value, bool requireReceiver)
		{
			if (!g.activeInHierarchy)
			{
				return false;
			}
			bool received = false;
			foreach (Component c in g.components.ToArray())
			{
				MethodInfo m = c.destroyed || c is Transform ? null : FindMethod(c.GetType(), name, value?.GetType());
				if (m != null)
				{
					received = true;
					Run(c, m, value);
				}
			}
			if (!received && requireReceiver)
			{
				Debug.LogError("SendMessage " + name + " has no receiver!");
			}
			return received;
		}

		internal static void SendToAll(string name, object value)
		{
			foreach (GameObject g in LiveObjects().ToArray())
			{
				Send(g, name, value, false);
			}
		}

		// ---- frame ----

		private static bool Ready(Component c)
		{
			Behaviour b = c as Behaviour;
			return !c.destroyed && !c.go.pending && c.go.activeInHierarchy && (b == null || b.enabled);
		}

		// Start runs for every ready component that has not started, before any of the phase's calls.
		private static void Tick(string name, bool start)
		{
			Component[] all = ticking.ToArray();
			foreach (Component c in start ? all : new Component[0])
			{
				if (!c.started && Ready(c))
				{
					c.started = true;
					Call(c, "Start");
				}
			}
			foreach (Component c in all)
			{
				if (c.started && Ready(c))
				{
					Call(c, name);
				}
			}
		}

		internal static void RunFrame()
		{
			inFrame = true;
			try
			{
				Time.BeginFrame();
				Input.BeginFrame();
				WWW.CompletePending();
				while (Time.BeginFixedStep())
				{
					Tick("FixedUpdate", true);
				}
				Tick("Update", true);
				RunInvokes();
				RunRoutines(false);
				Tick("LateUpdate", false);
				// Each enabled camera renders; the scripts beside it hear OnPostRender.
				foreach (Component c in ticking.Where(c => c.started && Ready(c) && c.go.GetComponent<Camera>() is Camera cam && cam.enabled).ToArray())
				{
					Call(c, "OnPostRender");
				}
				RunRoutines(true);
				RunDestroys();
				ticking.RemoveAll(c => c.destroyed);
			}
			finally
			{
				inFrame = false;
				Input.EndFrame();
			}
			if (pendingLevel != null)
			{
				LoadLevel(null);
			}
		}

		internal static void AddInvoke(MonoBehaviour target, string method, float time)
		{
			invokes.Add(new InvokeCall { target = target, method = method, due = Time.time + time, order = invokeOrder++ });
		}

		private static void RunInvokes()
		{
			foreach (InvokeCall call in invokes.Where(i => i.due <= Time.time).OrderBy(i => i.due).ThenBy(i => i.order).ToArray())
			{
				if (!invokes.Contains(call))
				{
					continue;
				}
				invokes.Remove(call);
				if (call.target.destroyed)
				{
					continue;
				}
				MethodInfo m = Lifecycle(call.target.GetType(), call.method);
				if (m == null)
				{
					Debug.LogError("Trying to Invoke method: " + call.target.GetType().Name + "." + call.method + " couldn't be called.");
				}
				else
				{
					Run(call.target, m, null);
				}
			}
		}

		internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
		{
			Coroutine co = new Coroutine { owner = owner };
			co.stack.Push(routine);
			routines.Add(co);
			Step(co);
			return co;
		}

		internal static void StopRoutines(MonoBehaviour owner)
		{
			foreach (Coroutine co in routines.Where(c => ReferenceEquals(c.owner, owner)).ToArray())
			{
				co.done = true;
				routines.Remove(co);
			}
		}

		private static void Step(Coroutine co)
		{
			while (!co.done)
			{
				IEnumerator top = co.stack.Peek();
				bool more;
				try
				{
					more = top.MoveNext();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					co.stack.Clear();
					Finish(co);
					return;
				}
				if (co.done)
				{
					return;
				}
				if (!more)
				{
					co.stack.Pop();
					if (co.stack.Count == 0)
					{
						Finish(co);
						return;
					}
					continue;
				}
				object y = top.Current;
				if (y is IEnumerator)
				{
					co.stack.Push((IEnumerator)y);
					continue;
				}
				co.wait = y;
				co.waitFrame = Time.frameCount;
				if (y is WaitForSeconds)
				{
					co.waitUntil = Time.time + ((WaitForSeconds)y).seconds;
				}
				Coroutine other = y as Coroutine;
				if (other != null)
				{
					if (other.done)
					{
						co.wait = null;
					}
					else
					{
						(other.waiters = other.waiters ?? new List<Coroutine>()).Add(co);
					}
				}
				return;
			}
		}

		private static void Finish(Coroutine co)
		{
			co.done = true;
			routines.Remove(co);
			foreach (Coroutine waiter in co.waiters ?? new List<Coroutine>())
			{
				if (!waiter.done && !waiter.owner.destroyed)
				{
					Step(waiter);
				}
			}
		}

		private static void RunRoutines(bool endOfFrame)
		{
			foreach (Coroutine co in routines.ToArray())
			{
				if (co.done)
				{
					continue;
				}
				if (co.owner.destroyed)
				{
					co.done = true;
					routines.Remove(co);
					continue;
				}
				object w = co.wait;
				bool due;
				if (endOfFrame || w is WaitForEndOfFrame)
				{
					due = endOfFrame && w is WaitForEndOfFrame;
				}
				else if (w is Coroutine)
				{
					due = false;
				}
				else if (w is WaitForSeconds)
				{
					due = Time.frameCount > co.waitFrame && Time.time >= co.waitUntil;
				}
				else if (w is WWW)
				{
					due = Time.frameCount > co.waitFrame && ((WWW)w).isDone;
				}
				else
				{
					due = Time.frameCount > co.waitFrame;
				}
				if (due)
				{
					Step(co);
				}
			}
		}

		// ---- destruction ----

		internal static void DestroyLater(Object obj, float t)
		{
			doomed.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
		}

		private static void RunDestroys()
		{
			for (int pass = 0; pass < 8; pass++)
			{
				var due = doomed.Where(d => d.Value <= Time.time).ToArray();
				if (due.Length == 0)
				{
					return;
				}
				doomed.RemoveAll(d => due.Contains(d));
				foreach (var d in due)
				{
					DestroyNow(d.Key);
				}
			}
		}

		internal static void DestroyNow(Object obj)
		{
			if (obj.destroyed)
			{
				return;
			}
			GameObject g = obj as GameObject;
			Component c = obj as Component;
			if (g != null)
			{
				if (g.activeInHierarchy && !g.pending)
				{
					Deactivate(g);
				}
				GameObject[] all = Descendants(g, true).ToArray();
				foreach (Component k in all.SelectMany(x => x.components).ToArray())
				{
					if (k.awoken && !k.destroyed)
					{
						Call(k, "OnDestroy");
					}
				}
				g.tr.parentTr?.children.Remove(g.tr);
				g.tr.parentTr = null;
				foreach (GameObject x in all)
				{
					x.destroyed = true;
					live.Remove(x);
					foreach (Component k in x.components)
					{
						Forget(k);
					}
				}
			}
			else if (c is Transform)
			{
				Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
			}
			else if (c != null)
			{
				if ((object)c.go != null && !c.go.pending)
				{
					Disable(c);
				}
				if (c.awoken)
				{
					Call(c, "OnDestroy");
				}
				c.go?.components.Remove(c);
				Forget(c);
			}
			else
			{
				obj.destroyed = true;
			}
		}

		private static void Forget(Component c)
		{
			c.destroyed = true;
			invokes.RemoveAll(i => ReferenceEquals(i.target, c));
			if (c is MonoBehaviour)
			{
				StopRoutines((MonoBehaviour)c);
			}
		}

		// ---- queries ----

		internal static IEnumerable<GameObject> LiveObjects()
		{
			return live.Where(g => !g.destroyed);
		}

		internal static IEnumerable<GameObject> Descendants(GameObject g, bool includeInactive)
		{
			if (!includeInactive && !g.self)
			{
				yield break;
			}
			if (!includeInactive && (object)g.tr.parentTr != null)
			{
				for (Transform t = g.tr.parentTr; (object)t != null; t = t.parentTr)
				{
					if (!t.go.self)
					{
						yield break;
					}
				}
			}
			var stack = new Stack<GameObject>();
			stack.Push(g);
			while (stack.Count > 0)
			{
				GameObject x = stack.Pop();
				yield return x;
				for (int i = x.tr.children.Count - 1; i >= 0; i--)
				{
					if (includeInactive || x.tr.children[i].go.self)
					{
						stack.Push(x.tr.children[i].go);
					}
				}
			}
		}

		internal static IEnumerable<Object> FindLive(Type type)
		{
			if (type == typeof(GameObject))
			{
				return LiveObjects().Where(g => g.activeInHierarchy).ToArray();
			}
			if (typeof(Component).IsAssignableFrom(type) || type.IsInterface)
			{
				return LiveObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.components).Where(type.IsInstanceOfType).ToArray();
			}
			return Tracked(type).Where(o => !o.destroyed);
		}

		// ---- Instantiate ----

		internal static Object Clone(Object original)
		{
			if ((object)original == null)
			{
				throw new ArgumentException("The Object you want to instantiate is null.");
			}
			GameObject srcRoot = original as GameObject ?? (original as Component)?.go;
			if ((object)srcRoot == null)
			{
				Object copy = original.CloneRaw();
				foreach (FieldInfo f in AllFields(copy.GetType(), typeof(object)).Where(f => f.FieldType.IsArray))
				{
					f.SetValue(copy, ((Array)f.GetValue(copy))?.Clone());
				}
				copy.name = original.name + "(Clone)";
				return copy;
			}
			var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
			Suspend();
			try
			{
				GameObject root = CloneTree(srcRoot, map);
				root.name = srcRoot.name + "(Clone)";
				foreach (var pair in map.ToArray())
				{
					if (pair.Key is Component && !(pair.Key is Transform))
					{
						CopyFields(pair.Key, pair.Value, pair.Key.GetType(), map, 0);
					}
				}
				return map[original];
			}
			finally
			{
				Resume();
			}
		}

		private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
		{
			GameObject g = new GameObject(src.name);
			g.layer = src.layer;
			g.tag = src.tag;
			g.isStatic = src.isStatic;
			g.self = src.self;
			// The copy's root takes the source's local position, rotation and scale and has no
			// parent. Unity instead places an Instantiate copy at the source's world position and
			// rotation, so the two differ when the source object has a parent.
			g.tr.localPosition = src.tr.localPosition;
			g.tr.localRotation = src.tr.localRotation;
			g.tr.localScale = src.tr.localScale;
			map[src] = g;
			map[src.tr] = g.tr;
			foreach (Component c in src.components)
			{
				if (c is Transform)
				{
					continue;
				}
				Component k = (Component)Activator.CreateInstance(c.GetType(), true);
				k.go = g;
				g.components.Add(k);
				if (c is Behaviour)
				{
					((Behaviour)k).enabled = ((Behaviour)c).enabled;
				}
				map[c] = k;
			}
			foreach (Transform child in src.tr.children)
			{
				GameObject cg = CloneTree(child.go, map);
				cg.tr.parentTr = g.tr;
				g.tr.children.Add(cg.tr);
			}
			return g;
		}

		private static IEnumerable<FieldInfo> AllFields(Type type, Type stop)
		{
			for (Type t = type; t != null && t != stop && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				foreach (FieldInfo f in t.GetFields(AnyInstance))
				{
					yield return f;
				}
			}
		}

		// The fields that the engine would serialize: public or [SerializeField] (or a public auto-property's), of a serializable type.
		internal static IEnumerable<FieldInfo> SerializedFields(Type type)
		{
			return AllFields(type, typeof(object)).Where(f => !f.IsInitOnly && !f.IsLiteral && !f.IsDefined(typeof(NonSerializedAttribute), false) &&
				(f.IsPublic || f.IsDefined(typeof(SerializeField), true) || PublicSetter(f)) && Serializable(f.FieldType));
		}

		// An auto-property's field counts when its setter is public, as the inspector would show it.
		private static bool PublicSetter(FieldInfo f)
		{
			// Unity itself serializes no property backing field unless it is marked [field:
			// SerializeField]. This stub counts the field of any auto-property whose setter is
			// public.
			return f.Name.EndsWith(">k__BackingField") && f.DeclaringType.GetProperty(f.Name.Substring(1, f.Name.IndexOf('>') - 1), AnyInstance)?.GetSetMethod() != null;
		}

		private static bool Serializable(Type t)
		{
			// Any non-generic struct counts here, while Unity serializes a user-defined struct
			// only when it is marked [Serializable].
			if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || (t.IsValueType && !t.IsGenericType))
			{
				return true;
			}
			if (t.IsArray)
			{
				return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
			}
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
			{
				return Serializable(t.GetGenericArguments()[0]);
			}
			return t.IsClass && !t.IsAbstract && !t.IsGenericType && t.IsDefined(typeof(SerializableAttribute), false) &&
				!typeof(Delegate).IsAssignableFrom(t) && t.Assembly != typeof(object).Assembly;
		}

		private static void CopyFields(object src, object dst, Type type, Dictionary<Object, Object> map, int depth)
		{
			foreach (FieldInfo f in SerializedFields(type))
			{
				f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
			}
		}

		private static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
		{
			Object o = v as Object;
			if ((object)o != null)
			{
				Object mapped;
				return map.TryGetValue(o, out mapped) ? mapped : o;
			}
			if (v == null || v is string || v.GetType().IsValueType)
			{
				return v;
			}
			Array a = v as Array;
			if (a != null)
			{
				Array copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
				for (int i = 0; i < a.Length; i++)
				{
					copy.SetValue(CopyValue(a.GetValue(i), map, depth), i);
				}
				return copy;
			}
			IList list = v as IList;
			if (list != null)
			{
				IList copy = (IList)Activator.CreateInstance(v.GetType());
				foreach (object item in list)
				{
					copy.Add(CopyValue(item, map, depth));
				}
				return copy;
			}
			if (depth >= 7)
			{
				return null;
			}
			object inst = NewPlain(v.GetType());
			CopyFields(v, inst, v.GetType(), map, depth + 1);
			return inst;
		}

		private static object NewPlain(Type t)
		{
			return t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
				? Activator.CreateInstance(t, true)
				: System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
		}

		// ---- prefabs ----

		internal static GameObject BuildTemplate(string name, IEnumerable<Type> types, Action<GameObject> parts = null)
		{
			assetBuild++;
			try
			{
				GameObject g = new GameObject(name);
				foreach (Type t in types)
				{
					if (g.GetComponent(t) == null)
					{
						g.AddComponent(t);
					}
				}
				if (parts != null)
				{
					parts(g);
				}
				foreach (Component c in g.components.ToArray())
				{
					Fill(c, c.GetType(), g, 0);
				}
				return g;
			}
			finally
			{
				assetBuild--;
			}
		}

		// Gives null serialized fields what a prefab would hold: a child object with the engine or UI component, empty collections, "".
		internal static void Fill(object target, Type type, GameObject owner, int depth)
		{
			foreach (FieldInfo f in SerializedFields(type))
			{
				if (f.GetValue(target) != null)
				{
					continue;
				}
				Type ft = f.FieldType;
				object value = null;
				if (ft == typeof(string))
				{
					value = "";
				}
				else if (ft.IsArray)
				{
					value = Array.CreateInstance(ft.GetElementType(), 0);
				}
				else if (ft.IsGenericType)
				{
					value = Activator.CreateInstance(ft);
				}
				else if (ft == typeof(GameObject) || ft == typeof(Transform) || IsStandIn(ft) || IsPart(ft))
				{
					// A component's own fields hold its parts; a nested settings class only points at objects found elsewhere.
					if (depth < 3 && target is Component)
					{
						GameObject child = new GameObject(f.Name.StartsWith("<") ? f.Name.Substring(1, f.Name.IndexOf('>') - 1) : f.Name);
						child.tr.SetParent(owner.tr, false);
						// A prefab or template the game instantiates itself waits inactive, as such an asset does.
						if (IsPart(ft) && (f.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0 || f.Name.IndexOf("template", StringComparison.OrdinalIgnoreCase) >= 0))
						{
							child.SetActive(false);
						}
						value = ft == typeof(GameObject) ? child : ft == typeof(Transform) ? (object)child.tr : child.AddComponent(ft);
						if (value is Component && !(value is Transform))
						{
							Fill(value, ft, child, depth + 1);
						}
					}
				}
				else if (!typeof(Object).IsAssignableFrom(ft) && depth < 4)
				{
					value = NewPlain(ft);
					Fill(value, ft, owner, depth + 1);
				}
				if (value != null)
				{
					f.SetValue(target, value);
				}
			}
		}

		// The game's own components that a prefab holds as its parts: not singletons or click targets, which it finds or is given,
		// nor those it builds with a factory of their own.
		private static bool IsPart(Type t)
		{
			if (!typeof(MonoBehaviour).IsAssignableFrom(t) || t.IsAbstract || !string.IsNullOrEmpty(t.Namespace) || IsStandIn(t)
				|| t.GetMethods(BindingFlags.Public | BindingFlags.Static).Any(m => m.ReturnType == t))
			{
				return false;
			}
			for (Type b = t; b != null; b = b.BaseType)
			{
				if (b.Name == "MonoSingleton`1" || b.Name == "ClickTarget")
				{
					return false;
				}
			}
			return true;
		}

		// Engine components (namespace UnityEngine) and the UI toolkit's (NGUI's UI*, Tween*, ActiveAnimation, SpringPanel).
		private static bool IsStandIn(Type t)
		{
			string ns = t.Namespace ?? "";
			if (!typeof(Component).IsAssignableFrom(t) || t.IsAbstract || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour))
			{
				return false;
			}
			return ns == "UnityEngine" || ns.StartsWith("UnityEngine.") || (ns == "" &&
				(t.Name.StartsWith("UI") || t.Name.StartsWith("Tween") || t.Name == "ActiveAnimation" || t.Name == "SpringPanel") &&
				t.Name != "UITextureScroll");
		}

		// ---- scenes ----

		internal static void LoadLevel(string name)
		{
			if (name != null && (inFrame || loading))
			{
				pendingLevel = name;
				return;
			}
			name = name ?? pendingLevel;
			pendingLevel = null;
			loading = true;
			try
			{
				foreach (GameObject g in LiveObjects().Where(g => (object)g.tr.parentTr == null && !g.keep).ToArray())
				{
					DestroyNow(g);
				}
				Application.loadedLevelName = name;
				Suspend();
				try
				{
					// Unity refuses a scene that is not in the build with a logged error and
					// leaves the current scene in place. Here the old scene's objects are already
					// destroyed and loadedLevelName is already changed before the name is looked
					// up.
					Host.Scenes[name]();
				}
				finally
				{
					Resume();
				}
			}
			finally
			{
				loading = false;
			}
			if (pendingLevel != null && !inFrame)
			{
				LoadLevel(null);
			}
		}
	}
}
