// Stand-in for the Unity engine: WWW and WWWForm, doing real HTTP with HttpClient (loopback only, as the
// project's rules allow). A request runs on a background task; its result is published at the start of the
// next frame (EngineHost.Frame waits for it), so runs repeat regardless of speed.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
	public sealed class WWWForm
	{
		readonly List<KeyValuePair<string, string>> m_Fields = new List<KeyValuePair<string, string>>();

		public void AddField(string fieldName, string value) { m_Fields.Add(new KeyValuePair<string, string>(fieldName, value ?? "")); }

		internal Dictionary<string, string> headers
		{
			get
			{
				Dictionary<string, string> h = new Dictionary<string, string>();
				h["Content-Type"] = "application/x-www-form-urlencoded";
				return h;
			}
		}

		public byte[] data
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				foreach (KeyValuePair<string, string> f in m_Fields)
				{
					if (sb.Length > 0) sb.Append('&');
					sb.Append(Uri.EscapeDataString(f.Key)).Append('=').Append(Uri.EscapeDataString(f.Value));
				}
				return Encoding.UTF8.GetBytes(sb.ToString());
			}
		}
	}

	public sealed class WWW : IDisposable
	{
		static readonly HttpClient s_Client = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(30) };
		static readonly List<WWW> s_Pending = new List<WWW>();

		readonly string m_Url;
		Task m_Task;
		bool m_Done;
		// Written by the background task, read after it is published.
		byte[] m_ResultBytes;
		string m_ResultError;
		Dictionary<string, string> m_ResultHeaders;
		// Set when downloaded through LoadFromCacheOrDownload.
		int m_CacheVersion = -1;
		bool m_FromCache;
		AssetBundle m_AssetBundle;

		public WWW(string url) : this(url, null, null) { }

		public WWW(string url, WWWForm form) : this(url, form.data, form.headers) { }

		public WWW(string url, byte[] postData, Dictionary<string, string> headers)
		{
			m_Url = url;
			Begin(postData, headers);
		}

		WWW(string url, int version)
		{
			m_Url = url;
			m_CacheVersion = version;
			if (Caching.IsVersionCached(url, version))
			{
				m_FromCache = true;
				m_ResultBytes = new byte[0];
				m_ResultHeaders = new Dictionary<string, string>();
				m_Task = Task.CompletedTask;
				s_Pending.Add(this);
			}
			else Begin(null, null);
		}

		public static WWW LoadFromCacheOrDownload(string url, int version) { return new WWW(url, version); }

		/// <summary>
		/// The crc argument is ignored in this stub, unlike Unity, which checks the downloaded
		/// bundle against it.
		/// </summary>
		public static WWW LoadFromCacheOrDownload(string url, int version, uint crc) { return new WWW(url, version); }

		void Begin(byte[] postData, Dictionary<string, string> headers)
		{
			Uri uri;
			if (!Uri.TryCreate(m_Url, UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
			{
				m_ResultError = "Malformed URL";
				m_Task = Task.CompletedTask;
			}
			else if (!uri.IsLoopback)
			{
				// The project's runs reach no host but this machine.
				m_ResultError = "Cannot connect to destination host";
				m_Task = Task.CompletedTask;
			}
			else m_Task = Task.Run(() => Fetch(uri, postData, headers));
			s_Pending.Add(this);
		}

		async Task Fetch(Uri uri, byte[] postData, Dictionary<string, string> headers)
		{
			try
			{
				HttpRequestMessage request = new HttpRequestMessage(postData != null ? HttpMethod.Post : HttpMethod.Get, uri);
				string contentType = "application/x-www-form-urlencoded";
				if (postData != null) request.Content = new ByteArrayContent(postData);
				if (headers != null)
				{
					foreach (KeyValuePair<string, string> h in headers)
					{
						if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = h.Value;
						else request.Headers.TryAddWithoutValidation(h.Key, h.Value);
					}
				}
				if (request.Content != null) request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
				using (HttpResponseMessage response = await s_Client.SendAsync(request).ConfigureAwait(false))
				{
					byte[] body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
					Dictionary<string, string> result = new Dictionary<string, string>();
					foreach (KeyValuePair<string, IEnumerable<string>> h in response.Headers) result[h.Key.ToUpperInvariant()] = string.Join(", ", h.Value);
					foreach (KeyValuePair<string, IEnumerable<string>> h in response.Content.Headers) result[h.Key.ToUpperInvariant()] = string.Join(", ", h.Value);
					int code = (int)response.StatusCode;
					string reason = response.ReasonPhrase ?? "";
					result["STATUS"] = "HTTP/" + response.Version.ToString(2) + " " + code + " " + reason;
					m_ResultHeaders = result;
					m_ResultBytes = body;
					if (code < 200 || code > 299) m_ResultError = code + " " + reason;
				}
			}
			catch (Exception e)
			{
				m_ResultError = e.Message;
				m_ResultBytes = null;
			}
		}

		// Called by the frame loop before a frame runs: waits for the requests still running and publishes them.
		internal static void WaitForPending(TimeSpan timeout)
		{
			if (s_Pending.Count == 0) return;
			WWW[] pending = s_Pending.ToArray();
			List<Task> tasks = new List<Task>();
			foreach (WWW w in pending) tasks.Add(w.m_Task);
			try { Task.WaitAll(tasks.ToArray(), timeout); }
			catch (AggregateException) { }
			foreach (WWW w in pending)
			{
				if (!w.m_Task.IsCompleted) continue;
				s_Pending.Remove(w);
				w.Publish();
			}
		}

		void Publish()
		{
			m_Done = true;
			if (m_CacheVersion >= 0 && m_ResultError == null && !m_FromCache)
				Caching.Add(m_Url, m_CacheVersion, m_ResultBytes != null ? m_ResultBytes.Length : 0);
		}

		internal static void Reset() { s_Pending.Clear(); }

		public string url { get { return m_Url; } }
		public bool isDone { get { return m_Done; } }
		/// <summary>
		/// Progress jumps from 0 to 1 when the request is published in this stub, unlike Unity,
		/// which reports fractional progress during a download.
		/// </summary>
		public float progress { get { return m_Done ? 1f : 0f; } }
		public string error { get { return m_Done ? m_ResultError : null; } }
		public byte[] bytes { get { return m_Done && m_ResultBytes != null ? m_ResultBytes : new byte[0]; } }
		public string text { get { return Encoding.UTF8.GetString(bytes); } }

		public Dictionary<string, string> responseHeaders
		{
			get { return m_Done && m_ResultHeaders != null ? m_ResultHeaders : new Dictionary<string, string>(); }
		}

		public AssetBundle assetBundle
		{
			get
			{
				if (!m_Done || m_ResultError != null) return null;
				if (m_AssetBundle == null) m_AssetBundle = AssetBundle.FromBytes(System.IO.Path.GetFileName(new Uri(m_Url).AbsolutePath), bytes);
				return m_AssetBundle;
			}
		}

		/// <summary>
		/// Dispose does nothing in this stub, unlike Unity, where it stops a request still running.
		/// </summary>
		public void Dispose() { }
	}
}
