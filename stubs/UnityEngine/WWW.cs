// Stand-in for UnityEngine's WWW (the engine can't be had here): a real HTTP GET/POST through System.Net.Http; yield it to wait until done.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace UnityEngine
{
	public sealed class WWW : CustomYieldInstruction
	{
		static readonly HttpClient client = new HttpClient();
		volatile bool done;
		byte[] data = new byte[0];
		Texture2D tex;

		public WWW(string url) : this(url, null, null) { }

		public WWW(string url, byte[] postData, Dictionary<string, string> headers)
		{
			var req = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, url);
			if (postData != null) req.Content = new ByteArrayContent(postData);
			if (headers != null)
				foreach (var h in headers)
					if (!req.Headers.TryAddWithoutValidation(h.Key, h.Value) && req.Content != null)
					{
						req.Content.Headers.Remove(h.Key);
						req.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
					}
			Send(req);
		}

		async void Send(HttpRequestMessage req)
		{
			try
			{
				using (var res = await client.SendAsync(req))
				{
					data = await res.Content.ReadAsByteArrayAsync();
					var rh = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
					rh["STATUS"] = $"HTTP/{res.Version} {(int)res.StatusCode} {res.ReasonPhrase}";
					foreach (var h in res.Headers) rh[h.Key] = string.Join(", ", h.Value);
					foreach (var h in res.Content.Headers) rh[h.Key] = string.Join(", ", h.Value);
					responseHeaders = rh;
					if (!res.IsSuccessStatusCode) error = $"{(int)res.StatusCode} {res.ReasonPhrase}";
				}
			}
			catch (Exception e) { error = e.InnerException?.Message ?? e.Message; }
			finally { req.Dispose(); done = true; }
		}

		public override bool keepWaiting => !done;
		public string error { get; private set; }
		public string text => done ? Encoding.UTF8.GetString(data) : "";
		public Dictionary<string, string> responseHeaders { get; private set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Always an 8x8 Texture2D made here, ignoring the downloaded bytes; Unity's WWW decodes
		/// the image from the response.
		/// </summary>
		public Texture2D texture => tex ??= new Texture2D(8, 8);
		public static string UnEscapeURL(string s) => s == null ? null : Uri.UnescapeDataString(s.Replace('+', ' '));
	}
}
