using System.Collections.Generic;
using UnityEngine;

namespace Drasania.Net
{
	/// <summary>
	/// The request as the engine makes it: a GET when there is no post data, else a POST.
	/// </summary>
	public class RealWWW : IWWW
	{
		readonly WWW request;

		public RealWWW(string url, byte[] postData, Dictionary<string, string> headers)
		{
			request = postData == null ? new WWW(url) : new WWW(url, postData, headers);
		}

		public string text { get { return request.text; } }
		public string error { get { return request.error; } }
		public string url { get { return request.url; } }
		public bool isDone { get { return request.isDone; } }
		public byte[] bytes { get { return request.bytes; } }
		public Dictionary<string, string> responseHeaders { get { return request.responseHeaders; } }
		public WWW www { get { return request; } }
	}
}
