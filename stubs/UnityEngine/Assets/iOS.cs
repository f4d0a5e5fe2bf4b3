// Stand-in for the Unity engine's UnityEngine.iOS namespace (imported by the game; no iOS services on this host).
namespace UnityEngine.iOS
{
	/// <summary>Holds the namespace; the game calls none of its members here.</summary>
	public static class NotificationServices
	{
	}
}
