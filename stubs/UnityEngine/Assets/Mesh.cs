// Stand-in for the Unity engine's Mesh and MeshFilter (vertex data kept, bounds and normals computed).
namespace UnityEngine
{
	public class Mesh : Object
	{
		// Arrays are never changed in place, so copies of a mesh may share them.
		Vector3[] verts = new Vector3[0];
		Vector3[] norms = new Vector3[0];
		Vector4[] tans = new Vector4[0];
		Vector2[] uvs = new Vector2[0];
		Color[] cols = new Color[0];
		int[] tris = new int[0];
		Bounds box;

		public Mesh()
		{
			name = "";
		}

		public Vector3[] vertices
		{
			get { return (Vector3[])verts.Clone(); }
			set
			{
				value = value ?? new Vector3[0];
				foreach (int t in tris)
				{
					if (t >= value.Length)
					{
						Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
						return;
					}
				}
				// A new vertex count drops the per-vertex arrays that no longer match it.
				if (value.Length != verts.Length)
				{
					norms = new Vector3[0];
					tans = new Vector4[0];
					uvs = new Vector2[0];
					cols = new Color[0];
				}
				verts = (Vector3[])value.Clone();
			}
		}

		public Vector3[] normals { get { return (Vector3[])norms.Clone(); } set { norms = PerVertex(value, "normals", norms); } }
		public Vector4[] tangents { get { return (Vector4[])tans.Clone(); } set { tans = PerVertex(value, "tangents", tans); } }
		public Vector2[] uv { get { return (Vector2[])uvs.Clone(); } set { uvs = PerVertex(value, "uv", uvs); } }
		public Color[] colors { get { return (Color[])cols.Clone(); } set { cols = PerVertex(value, "colors", cols); } }

		public int[] triangles
		{
			get { return (int[])tris.Clone(); }
			set
			{
				value = value ?? new int[0];
				if (value.Length % 3 != 0)
				{
					Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
					return;
				}
				foreach (int t in value)
				{
					if (t < 0 || t >= verts.Length)
					{
						Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
						return;
					}
				}
				tris = (int[])value.Clone();
				// As in the engine, assigning triangles recalculates the bounding volume.
				RecalculateBounds();
			}
		}

		public Bounds bounds { get { return box; } set { box = value; } }

		T[] PerVertex<T>(T[] value, string what, T[] old)
		{
			if (value == null || value.Length == 0)
			{
				return new T[0];
			}
			if (value.Length != verts.Length)
			{
				Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
				return old;
			}
			return (T[])value.Clone();
		}

		public void Clear()
		{
			verts = norms = new Vector3[0];
			tans = new Vector4[0];
			uvs = new Vector2[0];
			cols = new Color[0];
			tris = new int[0];
			box = new Bounds(Vector3.zero, Vector3.zero);
		}

		public void RecalculateBounds()
		{
			if (verts.Length == 0)
			{
				box = new Bounds(Vector3.zero, Vector3.zero);
				return;
			}
			Vector3 min = verts[0], max = verts[0];
			foreach (Vector3 v in verts)
			{
				min = Vector3.Min(min, v);
				max = Vector3.Max(max, v);
			}
			box = new Bounds((min + max) * 0.5f, max - min);
		}

		/// <summary>Each vertex gets the normalized sum of the (area-weighted) normals of the triangles using it.</summary>
		public void RecalculateNormals()
		{
			Vector3[] n = new Vector3[verts.Length];
			for (int i = 0; i + 2 < tris.Length; i += 3)
			{
				Vector3 a = verts[tris[i]], b = verts[tris[i + 1]], c = verts[tris[i + 2]];
				Vector3 face = Vector3.Cross(b - a, c - a);
				n[tris[i]] += face;
				n[tris[i + 1]] += face;
				n[tris[i + 2]] += face;
			}
			for (int i = 0; i < n.Length; i++)
			{
				n[i] = n[i].normalized;
			}
			norms = n;
		}

		internal Mesh Copy() => new Mesh { name = name + " Instance", verts = verts, norms = norms, tans = tans, uvs = uvs, cols = cols, tris = tris, box = box };
	}

	public class MeshFilter : Component
	{
		[SerializeField] Mesh shared;
		bool owned;

		public Mesh sharedMesh { get { return shared; } set { shared = value; owned = false; } }

		/// <summary>Reading gives this filter its own copy of the shared mesh (a new mesh when there is none).</summary>
		public Mesh mesh
		{
			get
			{
				if (shared == null)
				{
					shared = new Mesh();
					owned = true;
				}
				else if (!owned)
				{
					shared = shared.Copy();
					owned = true;
				}
				return shared;
			}
			set { sharedMesh = value; }
		}
	}
}
