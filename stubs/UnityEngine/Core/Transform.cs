// Stand-in for the Unity engine's Transform (hierarchy and pose, local and world).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Transform : Component, IEnumerable
	{
		internal Transform parentTr;
		internal readonly List<Transform> children = new List<Transform>();
		private Vector3 localPos;
		private Quaternion localRot = Quaternion.identity;
		private Vector3 localScl = Vector3.one;

		internal Transform()
		{
		}

		public Vector3 localPosition
		{
			get { return localPos; }
			set { localPos = value; }
		}

		public Quaternion localRotation
		{
			get { return localRot; }
			set { localRot = value; }
		}

		public Vector3 localScale
		{
			get { return localScl; }
			set { localScl = value; }
		}

		public Vector3 localEulerAngles
		{
			get { return localRot.eulerAngles; }
			set { localRot = Quaternion.Euler(value); }
		}

		public Vector3 position
		{
			get { return (object)parentTr == null ? localPos : parentTr.TransformPoint(localPos); }
			set { localPos = (object)parentTr == null ? value : parentTr.InverseTransformPoint(value); }
		}

		public Quaternion rotation
		{
			get { return (object)parentTr == null ? localRot : parentTr.rotation * localRot; }
			set { localRot = (object)parentTr == null ? value : Quaternion.Inverse(parentTr.rotation) * value; }
		}

		public Vector3 lossyScale { get { return (object)parentTr == null ? localScl : Vector3.Scale(parentTr.lossyScale, localScl); } }

		public Vector3 TransformPoint(Vector3 p)
		{
			Vector3 v = localPos + localRot * Vector3.Scale(localScl, p);
			return (object)parentTr == null ? v : parentTr.TransformPoint(v);
		}

		public Vector3 InverseTransformPoint(Vector3 p)
		{
			Vector3 v = Quaternion.Inverse(localRot) * (((object)parentTr == null ? p : parentTr.InverseTransformPoint(p)) - localPos);
			return new Vector3(Div(v.x, localScl.x), Div(v.y, localScl.y), Div(v.z, localScl.z));
		}

		public Vector3 TransformDirection(Vector3 direction)
		{
			return rotation * direction;
		}

		private static float Div(float a, float b)
		{
			return b == 0f ? 0f : a / b;
		}

		public Transform parent
		{
			get { return parentTr; }
			set { SetParent(value, true); }
		}

		public Transform root { get { return (object)parentTr == null ? this : parentTr.root; } }

		public void SetParent(Transform newParent, bool worldPositionStays = true)
		{
			if (ReferenceEquals(newParent, parentTr) || (object)go == null)
			{
				return;
			}
			Vector3 pos = position;
			Quaternion rot = rotation;
			Vector3 scale = lossyScale;
			bool wasActive = go.activeInHierarchy;
			parentTr?.children.Remove(this);
			parentTr = newParent;
			if ((object)newParent != null)
			{
				newParent.children.Add(this);
			}
			if (worldPositionStays)
			{
				position = pos;
				rotation = rot;
				Vector3 ps = (object)newParent == null ? Vector3.one : newParent.lossyScale;
				localScl = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
			}
			Engine.ActiveChanged(go, wasActive);
		}

		public int childCount { get { return children.Count; } }

		public Transform GetChild(int index)
		{
			// An index out of range throws ArgumentOutOfRangeException from the list here, where
			// Unity throws a UnityException.
			return children[index];
		}

		public Transform Find(string name)
		{
			Transform t = this;
			foreach (string part in name.Split('/'))
			{
				t = t.children.Find(c => c.name == part);
				if ((object)t == null)
				{
					return null;
				}
			}
			return t;
		}

		public Transform FindChild(string name)
		{
			return Find(name);
		}

		public IEnumerator GetEnumerator()
		{
			// Walks a copy of the children taken at this call, so children reparented during a
			// foreach are still visited; Unity's enumerator reads the live children by index.
			return children.ToArray().GetEnumerator();
		}
	}
}
