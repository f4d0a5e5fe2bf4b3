using UnityEngine;

/// <summary>
/// A soft dark strip on the ground under a bike or rider: `segments` quads that follow the track
/// surface across `width`, fading out as the object rises towards `fadeHeight` above the ground.
/// </summary>
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class SimpleShadow : MonoBehaviour
{
	public Vector3 offset;

	private Track track;
	private float width;
	private float fadeHeight;
	private int segments;
	private float strength;
	private Mesh mesh;

	/// <summary>
	/// Shadow colour comes from the environment's "shadowColor" (hex, black when missing).
	/// </summary>
	public void Setup(Track track, float width, float fadeHeight, int segments, float strength, MutableDictionary environmentInfo)
	{
		this.track = track;
		this.width = width;
		this.fadeHeight = fadeHeight;
		this.segments = Mathf.Max(1, segments);
		this.strength = strength;
		MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
		meshRenderer.sharedMaterial = new Material(Shader.Find("Drasania/Alpha Blend"));
		meshRenderer.sharedMaterial.color = ColorUtil.HexToColor(environmentInfo["shadowColor"].WithDefault("000000"));
		mesh = new Mesh();
		mesh.name = name;
		GetComponent<MeshFilter>().sharedMesh = mesh;
	}

	/// <summary>
	/// Lays the strip on the ground under position + offset.
	/// </summary>
	public void UpdateShadow(Vector3 position)
	{
		if (track == null || mesh == null)
		{
			return;
		}
		position += offset;
		float ground = track.GetInterpolatedHeightAt(position.x);
		float alpha = strength * (1f - Mathf.Clamp01((position.y - ground) / fadeHeight));
		Vector3[] vertices = new Vector3[(segments + 1) * 2];
		Color[] colors = new Color[vertices.Length];
		int[] triangles = new int[segments * 6];
		for (int i = 0; i <= segments; i++)
		{
			float x = position.x - width * 0.5f + width * i / segments;
			float y = track.GetInterpolatedHeightAt(x) + 0.02f;
			// Thickest in the middle, nothing at the ends.
			float a = alpha * (1f - Mathf.Abs(2f * i / segments - 1f));
			vertices[i * 2] = new Vector3(x, y, position.z - 0.3f);
			vertices[i * 2 + 1] = new Vector3(x, y, position.z + 0.3f);
			colors[i * 2] = colors[i * 2 + 1] = new Color(1f, 1f, 1f, a);
			if (i < segments)
			{
				int t = i * 6, v = i * 2;
				triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2;
				triangles[t + 3] = v + 1; triangles[t + 4] = v + 3; triangles[t + 5] = v + 2;
			}
		}
		mesh.Clear();
		mesh.vertices = vertices;
		mesh.colors = colors;
		mesh.triangles = triangles;
		mesh.RecalculateBounds();
	}
}
