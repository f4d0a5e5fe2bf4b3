// Stand-in for the Unity engine's Renderer, MeshRenderer and LineRenderer (hold what is set; nothing is drawn).
namespace UnityEngine
{
	public class Renderer : Component
	{
		// Serialized, so an instantiated copy shares the original's material, as in the engine.
		[SerializeField] Material shared;
		[SerializeField] bool materialSet;
		bool instanced;

		public bool enabled { get; set; } = true;
		public int sortingOrder { get; set; }

		/// <summary>Until one is set, a renderer holds a blank placeholder material, as the prefab would.</summary>
		public Material sharedMaterial
		{
			get
			{
				if (!materialSet)
				{
					shared = new Material { name = "Default-Material" };
					materialSet = true;
				}
				return shared;
			}
			set
			{
				shared = value;
				materialSet = true;
				instanced = false;
			}
		}

		/// <summary>The first read gives this renderer its own copy of the shared material.</summary>
		public Material material
		{
			get
			{
				Material m = sharedMaterial;
				if (m != null && !instanced)
				{
					shared = new Material(m) { name = m.name + " (Instance)" };
					instanced = true;
				}
				return shared;
			}
			set
			{
				sharedMaterial = value;
			}
		}

		/// <summary>World bounds of the mesh on the same object (a point at the position when there is none).</summary>
		public Bounds bounds
		{
			get
			{
				MeshFilter mf = GetComponent<MeshFilter>();
				if (mf == null || mf.sharedMesh == null)
				{
					return new Bounds(transform.position, Vector3.zero);
				}
				Bounds local = mf.sharedMesh.bounds;
				Bounds b = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
				for (int i = 0; i < 8; i++)
				{
					Vector3 corner = new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f);
					b.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents, corner)));
				}
				return b;
			}
		}
	}

	public class MeshRenderer : Renderer
	{
	}

	public class LineRenderer : Renderer
	{
		Vector3[] points = new Vector3[0];

		public void SetVertexCount(int count) => System.Array.Resize(ref points, count);
		public void SetPosition(int index, Vector3 position) => points[index] = position;

		/// <summary>Colours and widths only change how the line is drawn, and nothing is drawn here.</summary>
		public void SetColors(Color start, Color end)
		{
		}

		public void SetWidth(float start, float end)
		{
		}
	}
}
