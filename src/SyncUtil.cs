using System;

public static class SyncUtil
{
	/// <summary>
	/// True when the local copy was modified at the same time as the server's or later, so the
	/// local copy is kept; false when the server's copy is newer.
	/// </summary>
	public static bool IsLocalNewerThanServer(DateTime localModificationDate, DateTime serverModificationDate)
	{
		return localModificationDate >= serverModificationDate;
	}
}
