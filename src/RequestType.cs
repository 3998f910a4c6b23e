/// <summary>
/// A single request type, Post, with value 0.
/// </summary>
public enum RequestType {
	Post
}
