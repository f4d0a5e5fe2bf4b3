// The start: boots the game as a device would, then runs the steps given as arguments (see README).
static class Program
{
	static int Main(string[] args)
	{
		GameHost.Boot();
		bool ran = GameHost.Run(args);
		UnityEngine.Host.Quit();
		return ran ? 0 : 2;
	}
}
