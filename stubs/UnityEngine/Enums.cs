// Stand-in for UnityEngine's plain enums and small constant holders (the engine can't be had here).
namespace UnityEngine
{
	public enum AudioRolloffMode { Logarithmic, Linear, Custom }
	public enum BlendWeights { OneBone = 1, TwoBones = 2, FourBones = 4 }
	public enum DeviceType { Unknown, Handheld, Console, Desktop }
	public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
	public enum GraphicsDeviceType { OpenGLES2 = 8, OpenGLES3 = 11, Null = 4, OpenGLCore = 17 }
	public enum HorizontalWrapMode { Wrap, Overflow }
	public enum VerticalWrapMode { Truncate, Overflow }
	public enum NPOTSupport { None, Restricted, Full }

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
