// Stand-in for Prime31's Json settings switch.
namespace Prime31
{
	public static class Json
	{
		/// <summary>Picks the plugins' simple JSON writer over MiniJSON; both give the same text here.</summary>
		public static bool useSimpleJson;
	}
}
