/// <summary>
/// The count of finished tutorial missions once each mission is done.
/// </summary>
public enum TutorialMissions {
	None = 0,
	MainPartTutorialComplete = 1,
	RageTutorialComplete = 2,
	SlingshotTutorialComplete = 3,
	ArenaLoseTutorialComplete = 4
}
