/// <summary>
/// FlyingReward's type: the index of its sprite.
/// </summary>
public enum RewardType {
	Gold = 0,
	Exp = 1
}
