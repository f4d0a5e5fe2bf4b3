// Stand-in for the Unity engine's Collider, BoxCollider, RaycastHit and Physics raycasts (boxes only, no simulation).
namespace UnityEngine
{
	public class Collider : Component
	{
		public bool enabled { get; set; } = true;
		public bool isTrigger { get; set; }
		/// <summary>
		/// A collider other than a box reports zero-size bounds at its position in this stub,
		/// whereas Unity gives the extent of its actual shape.
		/// </summary>
		public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }

		/// <summary>
		/// Only box colliders can be hit in this stub, unlike Unity, where sphere, capsule and mesh
		/// colliders also answer raycasts.
		/// </summary>
		internal virtual bool Raycast(Ray ray, float maxDistance, out RaycastHit hit)
		{
			hit = new RaycastHit();
			return false;
		}
	}

	public class BoxCollider : Collider
	{
		public Vector3 center { get; set; }
		public Vector3 size { get; set; } = Vector3.one;

		/// <summary>World axis-aligned bounds of the box as its transform places it.</summary>
		public override Bounds bounds
		{
			get
			{
				Bounds b = new Bounds(transform.TransformPoint(center), Vector3.zero);
				for (int i = 0; i < 8; i++)
				{
					Vector3 corner = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
					b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size, corner)));
				}
				return b;
			}
		}

		/// <summary>Slab test in the box's own space; a ray starting inside the box does not hit it.</summary>
		internal override bool Raycast(Ray ray, float maxDistance, out RaycastHit hit)
		{
			hit = new RaycastHit();
			Vector3 lo = transform.InverseTransformPoint(ray.origin);
			Vector3 ld = transform.InverseTransformPoint(ray.origin + ray.direction) - lo;
			Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
			float[] o = { lo.x, lo.y, lo.z }, d = { ld.x, ld.y, ld.z }, mn = { min.x, min.y, min.z }, mx = { max.x, max.y, max.z };
			float near = float.NegativeInfinity, far = float.PositiveInfinity;
			int axis = 0;
			for (int i = 0; i < 3; i++)
			{
				if (d[i] == 0f)
				{
					if (o[i] < mn[i] || o[i] > mx[i])
					{
						return false;
					}
					continue;
				}
				float t1 = (mn[i] - o[i]) / d[i], t2 = (mx[i] - o[i]) / d[i];
				if (t1 > t2)
				{
					float swap = t1;
					t1 = t2;
					t2 = swap;
				}
				if (t1 > near)
				{
					near = t1;
					axis = i;
				}
				far = Mathf.Min(far, t2);
			}
			if (float.IsNaN(near) || near > far || near < 0f || near > maxDistance)
			{
				return false;
			}
			float[] n = new float[3];
			n[axis] = d[axis] > 0f ? -1f : 1f;
			hit.collider = this;
			hit.distance = near;
			hit.point = ray.GetPoint(near);
			hit.normal = transform.TransformDirection(new Vector3(n[0], n[1], n[2])).normalized;
			return true;
		}
	}

	public struct RaycastHit
	{
		public Collider collider { get; internal set; }
		public Vector3 point { get; set; }
		public Vector3 normal { get; set; }
		public float distance { get; set; }
		public Transform transform { get { return collider != null ? collider.transform : null; } }
	}

	public static class Physics
	{
		/// <summary>The nearest hit on an enabled collider of an active object whose layer is in the mask.</summary>
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
		{
			bool found = false;
			hitInfo = new RaycastHit();
			foreach (Collider c in Object.FindObjectsOfType<Collider>())
			{
				RaycastHit hit;
				if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && c.Raycast(ray, maxDistance, out hit) && (!found || hit.distance < hitInfo.distance))
				{
					hitInfo = hit;
					found = true;
				}
			}
			return found;
		}
	}
}
