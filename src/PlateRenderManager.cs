using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Renders number plates once per text and scale, shared by every bike showing that plate. A
/// plate is rendered by a RenderPlate (prefab "RenderPlate") and kept as a texture until its last
/// user releases it.
/// </summary>
public class PlateRenderManager : MonoSingleton<PlateRenderManager>
{
	private class Plate
	{
		public RenderPlate render;
		public Texture2D texture;
		public int users;
	}

	private readonly Dictionary<string, Plate> plates = new Dictionary<string, Plate>();

	private static string Key(string text, float scale)
	{
		return text + "@" + scale.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
	}

	public void StartRenderPlateIfNecessary(string text, float scale)
	{
		Plate plate;
		if (!plates.TryGetValue(Key(text, scale), out plate))
		{
			plate = new Plate();
			plates[Key(text, scale)] = plate;
			try
			{
				GameObject go = (GameObject)Instantiate(GameResources.LoadPrefab("RenderPlate"));
				go.transform.parent = transform;
				plate.render = go.GetComponent<RenderPlate>();
				plate.render.CreateOverlay(text, 0f, scale);
			}
			catch (System.Exception e)
			{
				// Without a plate renderer the bike keeps its bare frame.
				Debug.LogWarning("Can't render plate \"" + text + "\": " + e.Message);
				plate.render = null;
			}
		}
		plate.users++;
	}

	/// <summary>
	/// The plate's texture once rendered, else null.
	/// </summary>
	public Texture2D PollPlate(string text, float scale)
	{
		Plate plate;
		if (!plates.TryGetValue(Key(text, scale), out plate))
		{
			return null;
		}
		if (plate.texture == null && plate.render != null)
		{
			plate.texture = plate.render.GetTextureIfReady();
			if (plate.texture != null)
			{
				Destroy(plate.render.gameObject);
				plate.render = null;
			}
		}
		return plate.texture;
	}

	public void ReleasePlate(string text, float scale)
	{
		Plate plate;
		string key = Key(text, scale);
		if (plates.TryGetValue(key, out plate) && --plate.users <= 0)
		{
			if (plate.render != null)
			{
				Destroy(plate.render.gameObject);
			}
			plates.Remove(key);
		}
	}
}
