/// <summary>
/// Converts T from and to Config; Config.GetParameterAsList calls Deserialize on a new T.
/// </summary>
public interface IConfigSerializable<T> {
	T Deserialize(Config configSource);
	Config Serialize(Config configTarget = null);
}
