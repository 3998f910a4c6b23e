// Stand-in for UnityEngine's device/settings classes (Screen, SystemInfo, QualitySettings, GUIUtility, TouchScreenKeyboard): plain desktop values.
using System;

namespace UnityEngine
{
	public sealed class Screen
	{
		/// <summary>
		/// Width, height and dpi are fixed values here, whereas Unity reports those of the real
		/// screen.
		/// </summary>
		public static int width => 1080;
		public static int height => 1920;
		public static float dpi => 320f;
		public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
	}

	public sealed class SystemInfo
	{
		public static DeviceType deviceType => DeviceType.Desktop;
		public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
		public static NPOTSupport npotSupport => NPOTSupport.Full;
		public static bool graphicsMultiThreaded => false;
		public static bool supports3DTextures => false;
		public static bool supportsAccelerometer => false;
		public static bool supportsComputeShaders => false;
		public static bool supportsGyroscope => false;
		public static bool supportsImageEffects => false;
		public static bool supportsInstancing => false;
		public static bool supportsLocationService => false;
		public static bool supportsRawShadowDepthSampling => false;
		public static bool supportsRenderTextures => false;
		public static bool supportsRenderToCubemap => false;
		public static bool supportsShadows => false;
		public static bool supportsSparseTextures => false;
		public static bool supportsVibration => false;
		public static int graphicsDeviceID => 0;
		public static int graphicsDeviceVendorID => 0;
		public static int graphicsMemorySize => 0;
		public static int graphicsShaderLevel => 0;
		public static int maxTextureSize => 4096;
		public static int processorCount => Environment.ProcessorCount;
		public static int processorFrequency => 0;
		public static int supportedRenderTargetCount => 1;
		public static int supportsStencil => 0;
		public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20);
		public static string deviceModel => "PC";
		public static string deviceName => Environment.MachineName;
		public static string graphicsDeviceName => "Null Device";
		public static string graphicsDeviceVendor => "";
		public static string graphicsDeviceVersion => "NULL 1.0";
		public static string operatingSystem => Environment.OSVersion.ToString();
		public static string processorType => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
	}

	public sealed class QualitySettings
	{
		public static BlendWeights blendWeights { get; set; } = BlendWeights.FourBones;
		public static int antiAliasing { get; set; }
		public static int vSyncCount { get; set; }
		/// <summary>
		/// Setting a quality level does nothing here, whereas Unity switches to that level.
		/// </summary>
		public static void SetQualityLevel(int index) { }
	}

	public sealed class GUIUtility
	{
		/// <summary>
		/// The copy buffer is only a stored string here, whereas Unity reads and writes the system
		/// clipboard.
		/// </summary>
		public static string systemCopyBuffer { get; set; } = "";
	}

	public class TouchScreenKeyboard
	{
		public static bool hideInput { get; set; }
		public static bool visible => false;
	}
}
