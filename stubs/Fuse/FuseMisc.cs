// Stand-in for the Fuse ads SDK's option keys and reward info.
namespace FuseMisc
{
	public static class Constants
	{
		public const string RewardedAdOptionKey_ShowPreRoll = "FuseRewardedAdOptionKey_ShowPreRoll";
		public const string RewardedAdOptionKey_ShowPostRoll = "FuseRewardedAdOptionKey_ShowPostRoll";
	}

	public struct RewardedInfo
	{
	}
}
