/// <summary>
/// MainStepId of the tutorial analytics steps.
/// </summary>
public enum TutorialMainStep {
	OpenChest = 4
}
