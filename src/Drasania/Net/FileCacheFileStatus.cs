namespace Drasania.Net
{
	/// <summary>
	/// Whether a successful fetch changed the cached item.
	/// </summary>
	public enum FileCacheFileStatus
	{
		Unchanged,
		Updated
	}
}
