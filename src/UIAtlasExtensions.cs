/// <summary>
/// The game's additions to NGUI's UIAtlas.
/// </summary>
public static class UIAtlasExtensions
{
	/// <summary>
	/// Atlases are loaded at the device's texture quality, their sprites scaled by
	/// Platform.textureScale; the pixel size scales them back, so pixel-perfect widgets keep the
	/// size of the full-size art.
	/// </summary>
	public static void SetTextureQuality(this UIAtlas atlas)
	{
		atlas.pixelSize = 1f / Platform.textureScale;
	}
}
