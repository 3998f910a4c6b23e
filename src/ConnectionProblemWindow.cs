/// <summary>
/// A connection error window; MetaGameUI only checks for it to ignore the back key.
/// </summary>
public class ConnectionProblemWindow : Window {
}
