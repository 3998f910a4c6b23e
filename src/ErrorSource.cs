/// <summary>
/// Where an error arose, by side and transport, Client being 0.
/// </summary>
public enum ErrorSource {
	Client,
	Client_Http,
	Client_WebSocket,
	Http,
	Server_Http,
	Server_WebSocket
}
