using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Drasania.Net
{
	/// <summary>
	/// One web request in flight, made through the request type chosen with SetWWWType (RealWWW,
	/// or TestingWWW whose reply a test fills in by hand). Poll runs the callback once, when the
	/// request is done or has failed. The latest request and its parameters are kept for tests.
	/// </summary>
	public class HTTPRequestHandler : Pollable
	{
		public enum Method
		{
			GET,
			POST
		}

		const string defaultServerUrl = "http://127.0.0.1:8642/";

		static Type wwwType = typeof(RealWWW);

		public static IWWW latestWww { get; private set; }
		public static Dictionary<string, object> latestParameters { get; private set; }

		public IWWW www { get; private set; }
		Action<IWWW> onDone;

		/// <summary>
		/// The game server's base address, ending in '/': the debug setting when set, else the
		/// GAME_SERVER_URL environment variable, else the local default.
		/// </summary>
		public static string serverUrl
		{
			get
			{
				string url = DebugSettings.hasInstance ? DebugSettings.instance.turbonetUrl : null;
				if (string.IsNullOrEmpty(url))
				{
					url = Environment.GetEnvironmentVariable("GAME_SERVER_URL");
				}
				if (string.IsNullOrEmpty(url))
				{
					url = defaultServerUrl;
				}
				return url.EndsWith("/") ? url : url + "/";
			}
		}

		public static void SetWWWType(Type type)
		{
			if (!typeof(IWWW).IsAssignableFrom(type))
			{
				throw new ArgumentException(type + " is not an IWWW");
			}
			wwwType = type;
		}

		/// <summary>
		/// A GET puts the parameters in the query string; a POST sends postData, or the parameters
		/// as JSON when postData is null.
		/// </summary>
		public HTTPRequestHandler(Method method, string url, Dictionary<string, object> parameters, byte[] postData, Dictionary<string, string> headers, Action<IWWW> onDone)
		{
			if (method == Method.GET)
			{
				if (parameters != null && parameters.Count > 0)
				{
					var query = new StringBuilder();
					foreach (KeyValuePair<string, object> pair in parameters)
					{
						query.Append(query.Length == 0 ? (url.Contains("?") ? "&" : "?") : "&");
						query.Append(Uri.EscapeDataString(pair.Key)).Append('=').Append(Uri.EscapeDataString(Convert.ToString(pair.Value, System.Globalization.CultureInfo.InvariantCulture)));
					}
					url += query.ToString();
				}
				postData = null;
			}
			else if (postData == null)
			{
				postData = Encoding.UTF8.GetBytes(JSON.Serialize(parameters ?? new Dictionary<string, object>()));
			}
			this.onDone = onDone;
			www = (IWWW)Activator.CreateInstance(wwwType, url, postData, headers ?? new Dictionary<string, string>());
			latestWww = www;
			latestParameters = parameters;
		}

		public bool isFinished
		{
			get { return onDone == null; }
		}

		public void Poll()
		{
			if (onDone == null || (!www.isDone && string.IsNullOrEmpty(www.error)))
			{
				return;
			}
			Action<IWWW> callback = onDone;
			onDone = null;
			callback(www);
		}
	}
}
