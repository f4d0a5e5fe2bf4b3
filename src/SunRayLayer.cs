using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Slanted beams of light over the far side of a track, one every 30 to 60 units.
/// </summary>
public class SunRayLayer : MonoBehaviour
{
	private readonly List<Sprite> rays = new List<Sprite>();

	public static SunRayLayer Create()
	{
		return new GameObject("Sun Rays").AddComponent<SunRayLayer>();
	}

	/// <summary>
	/// The same seed gives the same rays; null sprite entries are skipped.
	/// </summary>
	public void BuildSunRays(UIAtlas atlas, UISpriteData[] spriteData, Track track, int seed)
	{
		foreach (Sprite ray in rays)
		{
			Destroy(ray.gameObject);
		}
		rays.Clear();
		List<UISpriteData> usable = new List<UISpriteData>(spriteData);
		usable.RemoveAll(s => s == null);
		if (usable.Count == 0)
		{
			return;
		}
		Random.seed = seed;
		for (float x = Random.Range(0f, 30f); x < track.actualLength; x += Random.Range(30f, 60f))
		{
			Sprite ray = Sprite.Create(atlas, usable[Random.Range(0, usable.Count)]);
			ray.size *= Random.Range(12f, 20f);
			ray.anchorPoint = new Vector2(0.5f, 0f);
			ray.ReMesh();
			ray.transform.parent = transform;
			ray.transform.position = new Vector3(x, track.GetInterpolatedHeightAt(x) - 2f, 20f);
			ray.transform.rotation = Quaternion.Euler(0f, 0f, Random.Range(-25f, -15f));
			rays.Add(ray);
		}
	}
}
