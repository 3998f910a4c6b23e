/// <summary>
/// A quality setting exposing its current level and applying a given level.
/// </summary>
public interface IQuality {
	int GetLevel { get; }
	void Apply(int level);
}
