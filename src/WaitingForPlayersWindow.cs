/// <summary>
/// Shown while the battle waits for the opponent to join; Battle opens and closes it.
/// </summary>
public class WaitingForPlayersWindow : Window {
}
