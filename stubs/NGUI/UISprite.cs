// Stand-in for NGUI's UISprite, UISpriteData, UIAtlas and UITexture: sprites and textures as data, nothing drawn.
using System.Collections.Generic;
using UnityEngine;

/// <summary>One sprite's rectangle inside its atlas texture, in pixels from the top-left corner.</summary>
[System.Serializable]
public class UISpriteData
{
	public string name = "Sprite";
	public int x = 0;
	public int y = 0;
	public int width = 0;
	public int height = 0;
	public int borderLeft = 0;
	public int borderRight = 0;
	public int borderTop = 0;
	public int borderBottom = 0;
}

public class UIAtlas : MonoBehaviour
{
	/// <summary>A blank material until one is set, as an atlas asset always has one.</summary>
	public Material spriteMaterial { get; set; } = new Material(Shader.Find("Unlit/Transparent Colored"));
	public List<UISpriteData> spriteList { get; set; } = new List<UISpriteData>();
	public float pixelSize { get; set; } = 1f;

	public Texture texture
	{
		get { return spriteMaterial != null ? spriteMaterial.mainTexture : null; }
	}

	/// <summary>The sprite of that name, or null.</summary>
	public UISpriteData GetSprite(string name)
	{
		if (!string.IsNullOrEmpty(name))
		{
			foreach (UISpriteData s in spriteList)
			{
				if (s.name == name)
				{
					return s;
				}
			}
		}
		return null;
	}
}

public class UISprite : UIWidget
{
	[SerializeField] UIAtlas mAtlas;
	[SerializeField] string mSpriteName;
	float mFillAmount = 1f;
	bool mInvert = false;

	public UIAtlas atlas
	{
		get { return mAtlas; }
		set
		{
			if (mAtlas != value)
			{
				mAtlas = value;
				MarkAsChanged();
			}
		}
	}

	public string spriteName
	{
		get { return mSpriteName; }
		set
		{
			if (mSpriteName != value)
			{
				mSpriteName = value;
				MarkAsChanged();
			}
		}
	}

	/// <summary>How much of a filled sprite shows, 0 to 1.</summary>
	public float fillAmount
	{
		get { return mFillAmount; }
		set
		{
			float v = Mathf.Clamp01(value);
			if (mFillAmount != v)
			{
				mFillAmount = v;
				MarkAsChanged();
			}
		}
	}

	/// <summary>Fills from the other end.</summary>
	public bool invert
	{
		get { return mInvert; }
		set
		{
			if (mInvert != value)
			{
				mInvert = value;
				MarkAsChanged();
			}
		}
	}

	public UISpriteData GetAtlasSprite()
	{
		return mAtlas != null ? mAtlas.GetSprite(mSpriteName) : null;
	}

	public override Material material
	{
		get { return mAtlas != null ? mAtlas.spriteMaterial : null; }
	}

	/// <summary>Left, bottom, right, top slice borders of the sprite, in pixels.</summary>
	public Vector4 border
	{
		get
		{
			UISpriteData sp = GetAtlasSprite();
			return sp == null ? Vector4.zero : new Vector4(sp.borderLeft, sp.borderBottom, sp.borderRight, sp.borderTop);
		}
	}

	/// <summary>Takes the sprite's own size in the atlas, rounded up to even numbers as NGUI does.</summary>
	public override void MakePixelPerfect()
	{
		base.MakePixelPerfect();
		UISpriteData sp = GetAtlasSprite();
		if (sp == null)
		{
			return;
		}
		int w = sp.width, h = sp.height;
		if ((w & 1) == 1) ++w;
		if ((h & 1) == 1) ++h;
		width = w;
		height = h;
	}
}

public class UITexture : UIWidget
{
	Texture mTexture;
	Rect mRect = new Rect(0f, 0f, 1f, 1f);

	/// <summary>The texture set here, else the material's.</summary>
	public Texture mainTexture
	{
		get
		{
			if (mTexture != null) return mTexture;
			return mMat != null ? mMat.mainTexture : null;
		}
		set
		{
			if (mTexture != value)
			{
				mTexture = value;
				MarkAsChanged();
			}
		}
	}

	/// <summary>The part of the texture shown, in 0-1 texture coordinates.</summary>
	public Rect uvRect
	{
		get { return mRect; }
		set
		{
			mRect = value;
			MarkAsChanged();
		}
	}
}
