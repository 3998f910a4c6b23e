// Stand-in for the BestHTTP WebSocket (not available here): hands on to System.Net.WebSockets.ClientWebSocket, callbacks run on the main thread.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace BestHTTP.WebSocket
{
	public delegate void OnWebSocketOpenDelegate(WebSocket webSocket);
	public delegate void OnWebSocketMessageDelegate(WebSocket webSocket, string message);
	public delegate void OnWebSocketBinaryDelegate(WebSocket webSocket, byte[] data);
	public delegate void OnWebSocketErrorDelegate(WebSocket webSocket, Exception ex);
	public delegate void OnWebSocketErrorDescriptionDelegate(WebSocket webSocket, string reason);
	public delegate void OnWebSocketClosedDelegate(WebSocket webSocket, ushort code, string message);

	public sealed class WebSocket
	{
		public OnWebSocketOpenDelegate OnOpen;
		public OnWebSocketMessageDelegate OnMessage;
		public OnWebSocketBinaryDelegate OnBinary;
		public OnWebSocketErrorDelegate OnError;
		public OnWebSocketErrorDescriptionDelegate OnErrorDesc;
		public OnWebSocketClosedDelegate OnClosed;

		readonly ClientWebSocket socket = new ClientWebSocket();
		readonly CancellationTokenSource cts = new CancellationTokenSource();
		readonly SemaphoreSlim sendLock = new SemaphoreSlim(1);
		volatile bool closing;

		public WebSocket(Uri uri)
		{
			InternalRequest = new HTTPRequest(uri, HTTPMethods.Get, null);
		}

		public HTTPRequest InternalRequest { get; }
		public bool IsOpen => socket.State == WebSocketState.Open;
		public bool StartPingThread { get; set; }
		public int PingFrequency { get; set; } = 1000;

		public void Open()
		{
			if (StartPingThread)
				socket.Options.KeepAliveInterval = TimeSpan.FromMilliseconds(PingFrequency);
			InternalRequest.State = HTTPRequestStates.Processing;
			_ = Run();
		}

		public void Send(string message)
		{
			if (IsOpen)
				_ = SendText(message);
		}

		public void Close(ushort code, string message)
		{
			closing = true;
			if (IsOpen)
				_ = CloseOutput(code, message);
			else
				cts.Cancel();
		}

		async Task Run()
		{
			try
			{
				using (var connect = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
				{
					connect.CancelAfter(HTTPManager.ConnectTimeout);
					try
					{
						await socket.ConnectAsync(InternalRequest.Uri, connect.Token);
					}
					catch (OperationCanceledException) when (!cts.IsCancellationRequested)
					{
						Fail(HTTPRequestStates.ConnectionTimedOut, null);
						return;
					}
				}
				EngineLoop.Post(() => OnOpen?.Invoke(this));
				var buffer = new byte[16384];
				var message = new MemoryStream();
				while (true)
				{
					var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token);
					if (result.MessageType == WebSocketMessageType.Close)
					{
						ushort code = (ushort)(result.CloseStatus ?? WebSocketCloseStatus.NormalClosure);
						string reason = result.CloseStatusDescription;
						InternalRequest.State = HTTPRequestStates.Finished;
						EngineLoop.Post(() => OnClosed?.Invoke(this, code, reason));
						if (socket.State == WebSocketState.CloseReceived)
							await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
						return;
					}
					message.Write(buffer, 0, result.Count);
					if (!result.EndOfMessage)
						continue;
					byte[] data = message.ToArray();
					message.SetLength(0);
					if (result.MessageType == WebSocketMessageType.Text)
					{
						string text = Encoding.UTF8.GetString(data);
						EngineLoop.Post(() => OnMessage?.Invoke(this, text));
					}
					else
						EngineLoop.Post(() => OnBinary?.Invoke(this, data));
				}
			}
			catch (Exception ex)
			{
				if (!closing)
					Fail(HTTPRequestStates.Error, (Exception)HTTPManager.FindSocketException(ex) ?? ex);
			}
		}

		void Fail(HTTPRequestStates state, Exception ex)
		{
			InternalRequest.State = state;
			EngineLoop.Post(() => OnError?.Invoke(this, ex));
		}

		async Task SendText(string text)
		{
			await sendLock.WaitAsync();
			try
			{
				await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, cts.Token);
			}
			catch (Exception ex)
			{
				if (!closing)
					Fail(HTTPRequestStates.Error, ex);
			}
			finally
			{
				sendLock.Release();
			}
		}

		async Task CloseOutput(ushort code, string message)
		{
			await sendLock.WaitAsync();
			try
			{
				await socket.CloseOutputAsync((WebSocketCloseStatus)code, message, CancellationToken.None);
			}
			catch (Exception)
			{
				cts.Cancel();
			}
			finally
			{
				sendLock.Release();
			}
		}
	}
}
