// Stand-in for UnityEngine.SceneManagement (the engine can't be had here): one scene, always active.
namespace UnityEngine.SceneManagement
{
	public struct Scene
	{
		public string name { get; internal set; }
	}

	public class SceneManager
	{
		public static Scene GetActiveScene() => new Scene { name = "Main" };
	}
}
