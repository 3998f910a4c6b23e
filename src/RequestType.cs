public enum RequestType {
	Get,
	Post
}
