// Stand-in for NGUI's UILabel and UIFont: the label keeps its text and style as set; sizes are measured without glyphs.
using UnityEngine;

public class UIFont : MonoBehaviour
{
	public int defaultSize = 16;
}

public class UILabel : UIWidget
{
	public enum Effect { None, Shadow, Outline, Outline8 }

	[SerializeField] string mText = "";
	int mFontSize = 16;

	public Font trueTypeFont { get; set; }
	public UIFont bitmapFont { get; set; }
	public FontStyle fontStyle = FontStyle.Normal;
	public NGUIText.Alignment alignment = NGUIText.Alignment.Automatic;
	public Effect effectStyle = Effect.None;
	public Vector2 effectDistance = Vector2.one;
	/// <summary>0 means no limit.</summary>
	public int maxLineCount = 0;

	/// <summary>Kept as set; null becomes the empty string, as in NGUI.</summary>
	public string text
	{
		get { return mText; }
		set
		{
			value = value ?? "";
			if (mText != value)
			{
				mText = value;
				MarkAsChanged();
			}
		}
	}

	public int fontSize
	{
		get { return mFontSize; }
		set
		{
			if (mFontSize != value)
			{
				mFontSize = value;
				MarkAsChanged();
			}
		}
	}

	/// <summary>
	/// Size of the printed text in widget units. No glyph metrics exist here, so each character of the
	/// text without markup counts half the font size wide and each line the font size high; lines wrap
	/// at the widget width and stop at maxLineCount.
	/// </summary>
	public Vector2 printedSize
	{
		get
		{
			string plain = NGUIText.StripSymbols(mText);
			if (string.IsNullOrEmpty(plain))
			{
				return Vector2.zero;
			}
			float charWidth = mFontSize * 0.5f;
			int perLine = Mathf.Max(1, Mathf.FloorToInt(mWidth / charWidth));
			int lines = 0, longest = 0;
			foreach (string line in plain.Split('\n'))
			{
				lines += Mathf.Max(1, (line.Length + perLine - 1) / perLine);
				longest = Mathf.Max(longest, Mathf.Min(line.Length, perLine));
			}
			if (maxLineCount > 0 && lines > maxLineCount)
			{
				lines = maxLineCount;
			}
			return new Vector2(longest * charWidth, lines * mFontSize);
		}
	}
}
