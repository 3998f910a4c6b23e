/// <summary>
/// Game scenes: Login 0, MetaGame 1, Battle 2.
/// </summary>
public enum Scene {
	Login,
	MetaGame,
	Battle
}
