/*
 * Pixel routines for textures held as Color or Color32 arrays, plus conversion between Color32 and
 * six-digit hex text. The blend methods change the array passed in. Two alpha blends composite an
 * overlay over a base with the "over" rule in integer math, one pixel for pixel and one through
 * rectangles with an offset and a global opacity. Overlay tints a region with the overlay blend
 * mode under a mask.
 */
using UnityEngine;
using System.Globalization;

public static class ColorUtil
{
	/// <summary>
	/// Scales RGB by alpha and leaves alpha unchanged: (1, 0.5, 0, 0.5) becomes (0.5, 0.25, 0,
	/// 0.5).
	/// </summary>
	public static void PremultiplyAlpha( Color[] data )
	{
		for(int i = 0,count = data.Length;i < count;i++)
		{
			float alpha = data[i].a;
			data[i].r = data[i].r * alpha;
			data[i].g = data[i].g * alpha;
			data[i].b = data[i].b * alpha;
		}
	}

	public static void AlphaBlend( Color32[] baseData, Color32[] overlay )
	{
		// Stops at the shorter array's length.
		for(int i = 0,count = baseData.Length;i < count && i < overlay.Length;i++)
		{
			int alpha = overlay[i].a;
			// Result alpha is base alpha scaled by what the overlay leaves uncovered, plus overlay
			// alpha: base 255 under overlay 128 gives 127 + 128 = 255.
			int alpha01 = (baseData[i].a * (255-alpha) + alpha * 255) / 255;
			// alpha01 is 0 whenever the divisor below is under 255, including exactly 0, so
			// skipping avoids a division by zero and leaves such pixels unchanged.
			if( alpha01 == 0 )
			{
				continue;
			}
			// Each color is weighted by its layer's share of the result: base r 200 at alpha 255
			// under overlay r 0 at alpha 128 gives 200 × 32385 / 65025 = 99. Products stay below
			// 255³, inside int range.
			baseData[i].r = (byte)((baseData[i].r * baseData[i].a * (255-alpha) + overlay[i].r * alpha * 255) / (baseData[i].a * (255-alpha) + alpha * 255));
			baseData[i].g = (byte)((baseData[i].g * baseData[i].a * (255-alpha) + overlay[i].g * alpha * 255) / (baseData[i].a * (255-alpha) + alpha * 255));
			baseData[i].b = (byte)((baseData[i].b * baseData[i].a * (255-alpha) + overlay[i].b * alpha * 255) / (baseData[i].a * (255-alpha) + alpha * 255));
			baseData[i].a = (byte)alpha01;
		}
	}

	public static void AlphaBlend(float alpha,Color32[] overlay,Rect overlayRect,Color32[] dst,Rect dstRect,int offset_x,int offset_y)
	{
		int intWidth = Mathf.RoundToInt(overlayRect.width);
		int intWidth_dst = Mathf.RoundToInt(dstRect.width);
		// The global alpha multiplies each overlay pixel's alpha; overlay alpha 200 at 0.5 gives
		// 100.
		alpha = Mathf.Clamp01(alpha);

		for(int y = 0;y < overlayRect.height;y++)
		{
			for(int x = 0;x < overlayRect.width;x++)
			{
				// Overlay (x, y) lands at dst column x + offset_x, row y − offset_y: with dst
				// width 10, offset_x 2 and offset_y −1, overlay (0, 0) maps to index 12.
				int dstIndex = (y-offset_y) * intWidth_dst + (x + offset_x);
				int overlayIndex = y * intWidth + x;

				// A negative index skips the pixel, while running past either array ends only the
				// current row; the outer loop still visits later rows.
				if( overlayIndex < 0 || dstIndex < 0 )
				{
					continue;
				}
					
				if( overlayIndex >= overlay.Length || dstIndex >= dst.Length )
				{
					break;
				}
					
				int localAlpha = (byte)(overlay[overlayIndex].a * alpha);
				// localAlpha > 0 keeps the divisors below above 0.
				if( localAlpha==0 )
				{
					continue;
				}

				int dst_alpha01 = (dst[dstIndex].a * (255-localAlpha) + localAlpha * 255) / 255;
				dst[dstIndex].r = (byte)((dst[dstIndex].r * dst[dstIndex].a * (255-localAlpha) + overlay[overlayIndex].r * localAlpha * 255) / (dst[dstIndex].a * (255-localAlpha) + localAlpha * 255));
				dst[dstIndex].g = (byte)((dst[dstIndex].g * dst[dstIndex].a * (255-localAlpha) + overlay[overlayIndex].g * localAlpha * 255) / (dst[dstIndex].a * (255-localAlpha) + localAlpha * 255));
				dst[dstIndex].b = (byte)((dst[dstIndex].b * dst[dstIndex].a * (255-localAlpha) + overlay[overlayIndex].b * localAlpha * 255) / (dst[dstIndex].a * (255-localAlpha) + localAlpha * 255));
				dst[dstIndex].a = (byte)dst_alpha01;
			}
		}
	}

	public static void Overlay( BikeSkinPart.ColorOverlay overlay, Color32[] colorMask, Color32[] dst )
	{
		Color color = overlay.color;
		Rect rect = overlay.rect;
		Rect baseRect = overlay.baseRect;

		// The small bias before truncation turns values like 7.99999 into 8 instead of 7.
		const float kOffset = 0.0001f;
		int offsetX = (int)(rect.x - baseRect.x + kOffset);
		// Offsets compare left edges and y + height edges; rect.x 12 against baseRect.x 4 gives
		// offsetX 8.
		int offsetY = (int)((rect.y+rect.height) - (baseRect.y+baseRect.height) + kOffset);

		Overlay( color, colorMask, rect, dst, baseRect, offsetX, offsetY );
	}

	public static void Overlay(Color color,Color32[] colorMask,Rect colorMaskRect,Color32[] dst,Rect dstRect,int offset_x,int offset_y)
	{
		const float kOffset = 0.0001f;
		int colorMaskWidth = (int)(colorMaskRect.width + kOffset);
		int dstWidth = (int)(dstRect.width + kOffset);

		for(int y = 0;y < colorMaskRect.height;y++)
		{
			for(int x = 0;x < colorMaskRect.width;x++)
			{
				int dstIndex = (y-offset_y) * dstWidth + (x + offset_x);
				int cmIndex = y * colorMaskWidth + x;

				if( cmIndex < 0 || dstIndex < 0 )
				{
					continue;
				}

				if( cmIndex >= colorMask.Length || dstIndex >= dst.Length )
				{
					break;
				}

				float alpha = colorMask[cmIndex].a / 255f;
				if( alpha == 0.0f )
				{
					continue;
				}

				float dstR = (float)dst[dstIndex].r/255;
				float dstG = (float)dst[dstIndex].g/255;
				float dstB = (float)dst[dstIndex].b/255;

				// Overlay blend per channel: a dark base (below 0.5) is multiplied, a light one is
				// screened. Color 0.5 leaves a channel as is: 0.25 stays 0.25 and 0.75 stays 0.75.
				float outR = (dstR < 0.5f) ? 2 * dstR * color.r : 1 - 2 * (1 - dstR) * (1 - color.r);
				float outG = (dstG < 0.5f) ? 2 * dstG * color.g : 1 - 2 * (1 - dstG) * (1 - color.g);
				float outB = (dstB < 0.5f) ? 2 * dstB * color.b : 1 - 2 * (1 - dstB) * (1 - color.b);

				// Full mask alpha writes the blend directly, and partial alpha mixes it with the
				// old value. Destination alpha is never changed, and the byte casts truncate.
				if( alpha == 1.0f )
				{
					dst[dstIndex].r = (byte)(outR*255);
					dst[dstIndex].g = (byte)(outG*255);
					dst[dstIndex].b = (byte)(outB*255);
				}
				else
				{
					dst[dstIndex].r = (byte)((outR*alpha + dstR*(1-alpha))*255);
					dst[dstIndex].g = (byte)((outG*alpha + dstG*(1-alpha))*255);
					dst[dstIndex].b = (byte)((outB*alpha + dstB*(1-alpha))*255);
				}
			}
		}
	}

	public static Color32 HexToColor(string hex)
	{
		// Reads the first six characters as RR GG BB with alpha 255, so FF8000 gives (255, 128, 0,
		// 255); fewer than six characters or a leading # makes the call throw.
		byte r = byte.Parse(hex.Substring(0,2),NumberStyles.HexNumber);
		byte g = byte.Parse(hex.Substring(2,2),NumberStyles.HexNumber);
		byte b = byte.Parse(hex.Substring(4,2),NumberStyles.HexNumber);

		return new Color32(r,g,b,255);
	}

	public static string ColorToHex(Color32 color)
	{
		// Inverse of HexToColor, in uppercase; alpha is dropped.
		return string.Format("{0:X2}{1:X2}{2:X2}", color.r, color.g, color.b);
	}
}
