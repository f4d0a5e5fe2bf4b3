using System.Collections.Generic;

namespace Drasania.Net
{
	/// <summary>
	/// Twitter API calls made through the Twitter SDK as the signed-in user, one per Poll. A JSON
	/// object reply comes as a dictionary, a JSON array reply as a list.
	/// </summary>
	public class TwitterRequestHandler : Pollable
	{
		public delegate void ResponseDelegate(bool success, Dictionary<string, object> dictionary, List<object> list, string error, int errorCode);

		class Request
		{
			public HTTPRequestHandler.Method method;
			public string path;
			public Dictionary<string, string> parameters;
			public ResponseDelegate callback;
		}

		readonly Queue<Request> queue = new Queue<Request>();

		public void SendRequest(HTTPRequestHandler.Method method, string path, Dictionary<string, string> parameters, ResponseDelegate callback)
		{
			queue.Enqueue(new Request { method = method, path = path, parameters = parameters, callback = callback });
		}

		/// <summary>
		/// The SDK performs the request but hands no reply back, so a sent request ends as a
		/// failure with no data; signed out, it fails with 401 without being sent.
		/// </summary>
		public void Poll()
		{
			if (queue.Count == 0)
			{
				return;
			}
			Request request = queue.Dequeue();
			if (!TwitterSDK.IsLoggedIn())
			{
				request.callback(false, null, null, "Not signed in to Twitter", 401);
				return;
			}
			TwitterSDK.PerformRequest(request.method.ToString(), "/1.1/" + request.path, request.parameters);
			request.callback(false, null, null, "No reply from Twitter to " + request.path, 0);
		}
	}
}
