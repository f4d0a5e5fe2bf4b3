// Stand-in for the Unity engine's WWW (HTTP to this machine through HttpClient, hosts a stand-in answers for here, other hosts unreachable; file:// and jar:file://zip!/entry read locally).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
	/// <summary>The request runs in the background; its result shows (isDone) at the start of the next frame, so runs repeat exactly.</summary>
	public class WWW : IDisposable
	{
		private static readonly HttpClient client = new HttpClient();
		internal static readonly List<WWW> pending = new List<WWW>();
		private readonly Task<Result> task;
		private Result result;
		private Texture2D tex;

		/// <summary>Outside hosts that a stand-in answers for on this machine: the host name to its answer for a URL (null: not found).</summary>
		internal static readonly Dictionary<string, Func<Uri, byte[]>> standInHosts = new Dictionary<string, Func<Uri, byte[]>>();

		private sealed class Result
		{
			public byte[] data = new byte[0];
			public string error;
			public Dictionary<string, string> headers = new Dictionary<string, string>();
		}

		public WWW(string url) : this(url, null, null)
		{
		}

		public WWW(string url, byte[] postData, Dictionary<string, string> headers)
		{
			this.url = url;
			task = Task.Run(() => Fetch(url, postData, headers));
			pending.Add(this);
		}

		public string url { get; private set; }

		public bool isDone { get { return result != null; } }

		/// <summary>
		/// Jumps from 0 to 1 only when the result is set; Unity reports fractional download
		/// progress in between.
		/// </summary>
		public float progress { get { return isDone ? 1f : 0f; } }

		public string error { get { return result?.error; } }

		public byte[] bytes { get { return result?.data ?? new byte[0]; } }

		public string text
		{
			get
			{
				byte[] d = bytes;
				int skip = d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF ? 3 : 0;
				return Encoding.UTF8.GetString(d, skip, d.Length - skip);
			}
		}

		public Dictionary<string, string> responseHeaders { get { return result?.headers ?? new Dictionary<string, string>(); } }

		/// <summary>The downloaded image, or the engine's 8x8 stand-in when the data is not one.</summary>
		public Texture2D texture
		{
			get
			{
				if (!isDone)
				{
					return null;
				}
				if ((object)tex == null)
				{
					tex = new Texture2D(2, 2);
					if (!tex.LoadImage(bytes))
					{
						tex = new Texture2D(8, 8);
					}
				}
				return tex;
			}
		}

		public AudioClip GetAudioClip(bool threeD)
		{
			// Only names the clip after the URL's file name; the downloaded bytes and threeD are
			// ignored, where Unity decodes the data into playable audio.
			return new AudioClip { name = Path.GetFileNameWithoutExtension(url.Split('?')[0]) };
		}

		public static string EscapeURL(string s)
		{
			return WebUtility.UrlEncode(s);
		}

		public void Dispose()
		{
			// Only drops the request from pending, so a later CompletePending does not set its
			// result and its task runs on; Unity's Dispose aborts the download.
			pending.Remove(this);
		}

		internal static void CompletePending()
		{
			foreach (WWW w in pending.ToArray())
			{
				w.result = w.task.Wait(TimeSpan.FromSeconds(60)) ? w.task.Result : new Result { error = "Request timeout" };
			}
			pending.Clear();
		}

		private static Result Fetch(string url, byte[] postData, Dictionary<string, string> headers)
		{
			Result r = new Result();
			try
			{
				if (url.StartsWith("jar:", StringComparison.OrdinalIgnoreCase))
				{
					int bang = url.IndexOf("!/", StringComparison.Ordinal);
					using (ZipArchive zip = ZipFile.OpenRead(LocalPath(url.Substring(4, bang - 4))))
					{
						ZipArchiveEntry entry = zip.GetEntry(url.Substring(bang + 2));
						if (entry == null)
						{
							r.error = "404 Not Found";
							return r;
						}
						using (Stream s = entry.Open())
						using (MemoryStream m = new MemoryStream())
						{
							s.CopyTo(m);
							r.data = m.ToArray();
						}
					}
				}
				else if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
				{
					r.data = File.ReadAllBytes(LocalPath(url));
				}
				else if (standInHosts.TryGetValue(new Uri(url).Host, out Func<Uri, byte[]> answer))
				{
					byte[] answered = answer(new Uri(url));
					r.error = answered == null ? "404 Not Found" : null;
					r.data = answered ?? r.data;
					r.headers["STATUS"] = "HTTP/1.1 " + (r.error ?? "200 OK");
				}
				else if (!new Uri(url).IsLoopback)
				{
					// The device has no network but this machine: outside hosts are unreachable, as offline.
					r.error = "Could not resolve host: " + new Uri(url).Host;
				}
				else
				{
					HttpRequestMessage request = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, url);
					if (postData != null)
					{
						request.Content = new ByteArrayContent(postData);
						request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded");
					}
					foreach (KeyValuePair<string, string> h in headers ?? new Dictionary<string, string>())
					{
						if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value) && request.Content != null)
						{
							request.Content.Headers.Remove(h.Key);
							request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
						}
					}
					using (HttpResponseMessage response = client.Send(request))
					{
						r.data = response.Content.ReadAsByteArrayAsync().Result;
						r.headers["STATUS"] = "HTTP/" + response.Version.ToString(2) + " " + (int)response.StatusCode + " " + response.ReasonPhrase;
						foreach (var h in response.Headers.Concat(response.Content.Headers))
						{
							r.headers[h.Key.ToUpperInvariant()] = string.Join(", ", h.Value);
						}
						if (!response.IsSuccessStatusCode)
						{
							r.error = (int)response.StatusCode + " " + response.ReasonPhrase;
						}
					}
				}
			}
			catch (Exception e)
			{
				r.error = e is FileNotFoundException || e is DirectoryNotFoundException ? "Couldn't open file " + LocalPath(url) : e.GetBaseException().Message;
			}
			return r;
		}

		private static string LocalPath(string fileUrl)
		{
			string path = fileUrl.StartsWith("jar:", StringComparison.OrdinalIgnoreCase) ? fileUrl.Substring(4) : fileUrl;
			path = path.Substring(5).TrimStart('/');
			int bang = path.IndexOf("!/", StringComparison.Ordinal);
			return "/" + Uri.UnescapeDataString(bang >= 0 ? path.Substring(0, bang) : path);
		}
	}
}
