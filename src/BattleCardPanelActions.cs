/// <summary>
/// Two panel actions, ManualOpen and ManualClose, numbered 0 and 1.
/// </summary>
public enum BattleCardPanelActions {
	ManualOpen,
	ManualClose
}
