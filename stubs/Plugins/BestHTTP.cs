// Stand-in for the BestHTTP plug-in (not available here): requests go through System.Net.Http, callbacks run on the main thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace BestHTTP
{
	public enum HTTPMethods { Get, Post }

	public enum HTTPRequestStates { Processing, Finished, Error, Aborted, ConnectionTimedOut, TimedOut }

	public delegate void OnRequestFinishedDelegate(HTTPRequest originalRequest, HTTPResponse response);

	public delegate void OnDownloadProgressDelegate(HTTPRequest originalRequest, int downloaded, int downloadLength);

	public static class HTTPManager
	{
		public static TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(20);
		public static TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(60);

		static HttpClient client;
		static TimeSpan clientConnectTimeout;
		static readonly object sync = new object();

		internal static HttpClient Client
		{
			get
			{
				lock (sync)
				{
					if (client == null || clientConnectTimeout != ConnectTimeout)
					{
						clientConnectTimeout = ConnectTimeout;
						client = new HttpClient(new SocketsHttpHandler { ConnectTimeout = ConnectTimeout }) { Timeout = Timeout.InfiniteTimeSpan };
					}
					return client;
				}
			}
		}

		// A connect failure is reported as the bare SocketException, as the game's handler compares the exact type.
		internal static SocketException FindSocketException(Exception ex)
		{
			for (; ex != null; ex = ex.InnerException)
				if (ex is SocketException se)
					return se.GetType() == typeof(SocketException) ? se : new SocketException((int)se.SocketErrorCode);
			return null;
		}

		internal static bool IsTimeout(Exception ex)
		{
			for (; ex != null; ex = ex.InnerException)
				if (ex is TimeoutException || ex is OperationCanceledException)
					return true;
			return false;
		}
	}

	public sealed class HTTPRequest
	{
		public OnDownloadProgressDelegate OnProgress;

		readonly HTTPMethods method;
		readonly OnRequestFinishedDelegate callback;
		CancellationTokenSource cts;
		volatile bool aborted;

		public HTTPRequest(Uri uri, HTTPMethods methodType, OnRequestFinishedDelegate callback)
		{
			Uri = uri;
			method = methodType;
			this.callback = callback;
		}

		public Uri Uri { get; set; }
		public byte[] RawData { get; set; }
		public HTTPRequestStates State { get; internal set; }
		public Exception Exception { get; private set; }

		public HTTPRequest Send()
		{
			State = HTTPRequestStates.Processing;
			aborted = false;
			cts = new CancellationTokenSource(HTTPManager.RequestTimeout);
			_ = Run(cts.Token);
			return this;
		}

		public void Abort()
		{
			aborted = true;
			cts?.Cancel();
		}

		async Task Run(CancellationToken token)
		{
			HTTPResponse response = null;
			Exception error = null;
			HTTPRequestStates state;
			try
			{
				using var message = new HttpRequestMessage(method == HTTPMethods.Post ? HttpMethod.Post : HttpMethod.Get, Uri);
				if (RawData != null)
					message.Content = new ByteArrayContent(RawData);
				using var reply = await HTTPManager.Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token);
				long? length = reply.Content.Headers.ContentLength;
				var body = new MemoryStream();
				using (var stream = await reply.Content.ReadAsStreamAsync(token))
				{
					var buffer = new byte[16384];
					int n;
					while ((n = await stream.ReadAsync(buffer, token)) > 0)
					{
						body.Write(buffer, 0, n);
						int downloaded = (int)body.Length, total = (int)(length ?? body.Length);
						EngineLoop.Post(() => OnProgress?.Invoke(this, downloaded, total));
					}
				}
				response = new HTTPResponse(this, reply, body.ToArray());
				state = HTTPRequestStates.Finished;
			}
			catch (Exception ex)
			{
				SocketException socketError = HTTPManager.FindSocketException(ex);
				if (aborted)
					state = HTTPRequestStates.Aborted;
				else if (token.IsCancellationRequested)
					state = HTTPRequestStates.TimedOut;
				else if (socketError == null && HTTPManager.IsTimeout(ex))
					state = HTTPRequestStates.ConnectionTimedOut;
				else
				{
					state = HTTPRequestStates.Error;
					error = (Exception)socketError ?? ex;
				}
			}
			EngineLoop.Post(() =>
			{
				State = state;
				Exception = error;
				callback?.Invoke(this, response);
			});
		}
	}

	public class HTTPResponse
	{
		public HTTPRequest baseRequest;

		readonly Dictionary<string, List<string>> headers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		string text;

		internal HTTPResponse(HTTPRequest request, HttpResponseMessage reply, byte[] data)
		{
			baseRequest = request;
			StatusCode = (int)reply.StatusCode;
			Message = reply.ReasonPhrase;
			Data = data;
			foreach (var h in reply.Headers.NonValidated)
				AddHeader(h.Key, h.Value);
			foreach (var h in reply.Content.Headers.NonValidated)
				AddHeader(h.Key, h.Value);
		}

		void AddHeader(string name, System.Net.Http.Headers.HeaderStringValues values)
		{
			if (!headers.TryGetValue(name, out var list))
				headers[name] = list = new List<string>();
			list.AddRange(values);
		}

		public int StatusCode { get; }
		public string Message { get; }
		public byte[] Data { get; }
		public string DataAsText => text ??= Data == null ? null : Encoding.UTF8.GetString(Data);

		public string GetFirstHeaderValue(string name)
		{
			return headers.TryGetValue(name, out var list) && list.Count > 0 ? list[0] : null;
		}
	}
}
