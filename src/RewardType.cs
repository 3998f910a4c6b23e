/// <summary>
/// FlyingReward's type: the index of its sprite (FlyingReward.RewardType has the others).
/// </summary>
public enum RewardType {
	Gold = 0
}
