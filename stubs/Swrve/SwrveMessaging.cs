// Stand-in for the Swrve analytics SDK's in-app message and REST types.
namespace Swrve.Messaging
{
	public class SwrveMessage
	{
		public string Name;
	}

	public class SwrveMessageFormat
	{
		public SwrveMessage Message;
	}

	public class SwrveButton
	{
	}
}

namespace Swrve.REST
{
	public class RESTResponse
	{
	}
}
