using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Drasania.Net
{
	/// <summary>
	/// A request that never goes out: a test reads what was sent and sets the reply (text, then
	/// isDone) by hand.
	/// </summary>
	public class TestingWWW : IWWW
	{
		byte[] replyBytes;

		public TestingWWW(string url, byte[] postData, Dictionary<string, string> headers)
		{
			this.url = url;
			responseHeaders = new Dictionary<string, string>();
		}

		public string text { get; set; }
		public string error { get; set; }
		public string url { get; private set; }
		public bool isDone { get; set; }
		public Dictionary<string, string> responseHeaders { get; set; }

		public byte[] bytes
		{
			get { return replyBytes ?? (text == null ? null : Encoding.UTF8.GetBytes(text)); }
			set { replyBytes = value; }
		}

		public WWW www
		{
			get { return null; }
		}
	}
}
