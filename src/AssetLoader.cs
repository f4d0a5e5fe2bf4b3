/// <summary>
/// The persistent object the online opponent downloads are tied to; made on first use and kept
/// across scenes (the callers need only its existence).
/// </summary>
public class AssetLoader : MonoSingleton<AssetLoader>
{
}
