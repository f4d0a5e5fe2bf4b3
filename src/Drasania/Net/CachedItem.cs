using System;

namespace Drasania.Net
{
	/// <summary>
	/// An item kept by a Cached&lt;T&gt;. A fetched item equal to the one held counts as unchanged
	/// (FileCacheFileStatus.Unchanged), so listeners can skip a rebuild.
	/// </summary>
	public abstract class CachedItem<T> : IEquatable<T>
	{
		public abstract bool Equals(T other);
	}
}
