using System.Collections.Generic;
using UnityEngine;
using CameraExtensionMethods;

/// <summary>
/// A fence along the track at depth z: one mesh of panels following the ground, each panel a
/// random pick among the environment's fence sprites. Only the panels in the camera's view are
/// kept in the mesh.
/// </summary>
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class Fence : MonoBehaviour
{
	public enum Type
	{
		Near,
		Far,
	}

	private const float panelWidth = 3.6f;
	private const float panelHeight = 1.2f;

	private Track track;
	private float z;
	private Rect[] panelUVs;
	private int[] panelSprite;
	private Mesh mesh;
	private int firstPanel = -1;
	private int lastPanel = -1;

	/// <summary>
	/// Sprite names come from the environment's "fenceSprites" {"near": [...], "far": [...]};
	/// without them a panel shows the whole atlas texture.
	/// </summary>
	public void BuildFence(Type type, UIAtlas atlas, MutableDictionary environmentInfo, Track track, float z)
	{
		this.track = track;
		this.z = z;
		List<Rect> uvs = new List<Rect>();
		MutableDictionary.Array names = (MutableDictionary.Array)environmentInfo["fenceSprites"][type == Type.Near ? "near" : "far"];
		Texture texture = atlas != null ? atlas.texture : null;
		for (int i = 0; names != null && i < names.Count; i++)
		{
			UISpriteData s = atlas != null ? atlas.GetSprite((string)names[i]) : null;
			if (s != null && texture != null && texture.width > 0 && texture.height > 0)
			{
				uvs.Add(new Rect((float)s.x / texture.width, 1f - (float)(s.y + s.height) / texture.height, (float)s.width / texture.width, (float)s.height / texture.height));
			}
		}
		if (uvs.Count == 0)
		{
			uvs.Add(new Rect(0f, 0f, 1f, 1f));
		}
		panelUVs = uvs.ToArray();
		panelSprite = new int[Mathf.CeilToInt(track.actualLength / panelWidth)];
		for (int i = 0; i < panelSprite.Length; i++)
		{
			panelSprite[i] = Random.Range(0, panelUVs.Length);
		}
		mesh = new Mesh();
		mesh.name = name;
		GetComponent<MeshFilter>().sharedMesh = mesh;
		if (atlas != null && atlas.spriteMaterial != null)
		{
			GetComponent<MeshRenderer>().sharedMaterial = atlas.spriteMaterial;
		}
		Build(0, panelSprite.Length - 1);
	}

	/// <summary>
	/// Keeps only the panels within the camera's view at the fence's depth.
	/// </summary>
	public void SetCameraViewSize(Camera camera)
	{
		if (mesh == null)
		{
			return;
		}
		float half = camera.GetViewSizeAtDistance(z - camera.transform.position.z).x * 0.5f;
		float x = camera.transform.position.x;
		Build(Mathf.FloorToInt((x - half) / panelWidth), Mathf.FloorToInt((x + half) / panelWidth));
	}

	private void Build(int first, int last)
	{
		first = Mathf.Clamp(first, 0, panelSprite.Length - 1);
		last = Mathf.Clamp(last, first, panelSprite.Length - 1);
		if (first == firstPanel && last == lastPanel)
		{
			return;
		}
		firstPanel = first;
		lastPanel = last;
		int n = panelSprite.Length == 0 ? 0 : last - first + 1;
		Vector3[] vertices = new Vector3[n * 4];
		Vector2[] uv = new Vector2[n * 4];
		int[] triangles = new int[n * 6];
		for (int i = 0; i < n; i++)
		{
			float x0 = (first + i) * panelWidth, x1 = x0 + panelWidth;
			float y0 = track.GetInterpolatedHeightAt(x0), y1 = track.GetInterpolatedHeightAt(x1);
			Rect r = panelUVs[panelSprite[first + i]];
			int v = i * 4, t = i * 6;
			vertices[v] = new Vector3(x0, y0, z);
			vertices[v + 1] = new Vector3(x1, y1, z);
			vertices[v + 2] = new Vector3(x0, y0 + panelHeight, z);
			vertices[v + 3] = new Vector3(x1, y1 + panelHeight, z);
			uv[v] = new Vector2(r.xMin, r.yMin);
			uv[v + 1] = new Vector2(r.xMax, r.yMin);
			uv[v + 2] = new Vector2(r.xMin, r.yMax);
			uv[v + 3] = new Vector2(r.xMax, r.yMax);
			triangles[t] = v; triangles[t + 1] = v + 2; triangles[t + 2] = v + 1;
			triangles[t + 3] = v + 1; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3;
		}
		mesh.Clear();
		mesh.vertices = vertices;
		mesh.uv = uv;
		mesh.triangles = triangles;
		mesh.RecalculateBounds();
	}
}
