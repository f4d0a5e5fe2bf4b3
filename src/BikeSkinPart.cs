using System;
using System.IO;
using UnityEngine;

/// <summary>
/// One part of a bike or rider skin: which art it uses (groupId is the skin set it came from, id
/// the art actually drawn), its tint colours, and the drawing data read from its descriptor, the
/// entry named after the part in Skins/&lt;bike|rider&gt;&lt;id&gt;/parts.json.
/// </summary>
[Serializable]
public class BikeSkinPart
{
	/// <summary>
	/// A tint laid over the part: the colour, the rect of its colour mask in the skin atlas and the
	/// rect of the part it tints (both in atlas pixels).
	/// </summary>
	[Serializable]
	public struct ColorOverlay
	{
		public Color color;
		public Rect rect;
		public Rect baseRect;

		public ColorOverlay(Color color)
		{
			this.color = color;
			rect = new Rect();
			baseRect = new Rect();
		}
	}

	public BikePart part;
	public int groupId;
	public int id;
	public ColorOverlay[] colors;

	/// <summary>Where the part's art sits in the skin atlas, in pixels.</summary>
	public Rect atlasRect;
	/// <summary>Drawn size in world units (bike units, about a metre each).</summary>
	public Vector2 size = Vector2.one;
	/// <summary>The point of the sprite placed on the part's position, 0..1 of its size.</summary>
	public Vector2 anchor = new Vector2(0.5f, 0.5f);

	/// <summary>Parts with a negative id or group (a missing suspension cover) are not drawn.</summary>
	public bool isEnabled
	{
		get { return id >= 0 && groupId >= 0; }
	}

	public BikeSkinPart(BikePart part, int groupId, int id, ColorOverlay[] colors)
	{
		this.part = part;
		this.groupId = groupId;
		this.id = id;
		this.colors = colors;
	}

	public BikeSkinPart(BikeSkinPart other)
	{
		part = other.part;
		groupId = other.groupId;
		id = other.id;
		colors = other.colors == null ? null : (ColorOverlay[])other.colors.Clone();
		atlasRect = other.atlasRect;
		size = other.size;
		anchor = other.anchor;
	}

	public static string GetDescriptorFile(BikePart part, int id)
	{
		return BikeSkin.skinPath + BikeSkin.GetSkinTypeFromBikePart(part) + id + "/parts.json";
	}

	public string GetDescriptorFile()
	{
		return GetDescriptorFile(part, id);
	}

	/// <summary>
	/// False when the file or the part's entry in it is missing or unreadable.
	/// </summary>
	public bool LoadFromFile(string path)
	{
		try
		{
			if (!File.Exists(path))
			{
				return false;
			}
			MutableDictionary dict = (MutableDictionary)new MutableDictionary(path)[part.ToString()];
			if (dict == null)
			{
				return false;
			}
			LoadFromDictionary(dict);
			return true;
		}
		catch (Exception e)
		{
			Debug.LogWarning("Failed to load skin part " + part + " from " + path + ": " + e.Message);
			return false;
		}
	}

	protected virtual void LoadFromDictionary(MutableDictionary dict)
	{
		atlasRect = new Rect((float)dict["x"], (float)dict["y"], (float)dict["width"], (float)dict["height"]);
		size = new Vector2(dict["sizeX"].WithDefault(1f), dict["sizeY"].WithDefault(1f));
		anchor = new Vector2(dict["anchorX"].WithDefault(0.5f), dict["anchorY"].WithDefault(0.5f));
		if (colors != null)
		{
			for (int i = 0; i < colors.Length; i++)
			{
				colors[i].baseRect = atlasRect;
				colors[i].rect = atlasRect;
			}
		}
	}
}
