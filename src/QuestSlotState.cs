/// <summary>
/// A quest slot is Empty (0) or holds a Quest (1).
/// </summary>
public enum QuestSlotState {
	Empty,
	Quest
}
