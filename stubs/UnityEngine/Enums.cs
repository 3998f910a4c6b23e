// Stand-in for UnityEngine's plain enums and small constant holders (the engine can't be had here).
namespace UnityEngine
{
	public enum AudioRolloffMode { Logarithmic }
	public enum BlendWeights { OneBone = 1, FourBones = 4 }
	public enum DeviceType { Desktop }
	public enum FontStyle { Normal }
	public enum GraphicsDeviceType { Null }
	public enum HorizontalWrapMode { Wrap, Overflow }
	public enum VerticalWrapMode { Truncate, Overflow }
	public enum NPOTSupport { Full }

	public static class SleepTimeout
	{
		public const int NeverSleep = -1;
		public const int SystemSetting = -2;
	}

	public class UnityException : System.Exception
	{
		public UnityException() { }
		public UnityException(string message) : base(message) { }
	}
}
