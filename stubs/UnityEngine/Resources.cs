// Stand-in for UnityEngine's Resources (the engine can't be had here): text files under GAME_RESOURCES as
// TextAssets, prefabs built by PrefabBuilder from the settings file, blank placeholders for missing art.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
	public sealed class Resources
	{
		static readonly string[] textExtensions = { ".txt", ".xml", ".json", ".bytes", ".csv" };
		static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();
		static string root;

		internal static string Root => root ??= EnvPath("GAME_RESOURCES", "Resources");

		internal static string EnvPath(string variable, string inSrc)
		{
			var path = Environment.GetEnvironmentVariable(variable);
			if (!string.IsNullOrEmpty(path)) return path;
			foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
				for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
				{
					foreach (var candidate in new[] { Path.Combine(dir.FullName, "src", inSrc), Path.Combine(dir.FullName, inSrc) })
						if ((File.Exists(candidate) || Directory.Exists(candidate)) && File.Exists(Path.Combine(Path.GetDirectoryName(candidate), "Game.csproj")))
							return candidate;
				}
			return Path.Combine(Directory.GetCurrentDirectory(), "src", inSrc);
		}

		public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

		public static Object Load(string path, Type type)
		{
			if (cache.TryGetValue((path, type), out var hit) && hit != null) return hit;
			return cache[(path, type)] = LoadNew(path, type);
		}

		static Object LoadNew(string path, Type type)
		{
			string file = textExtensions.Select(e => Path.Combine(Root, path + e)).FirstOrDefault(File.Exists);
			if (type.IsAssignableFrom(typeof(TextAsset)) && file != null)
				return new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileNameWithoutExtension(file) };
			if (type.IsAssignableFrom(typeof(GameObject)) || typeof(Component).IsAssignableFrom(type))
			{
				var prefab = PrefabBuilder.Get(path);
				return prefab == null || type.IsAssignableFrom(typeof(GameObject)) ? prefab : prefab.GetComponent(type);
			}
			if (type == typeof(TextAsset) || type == typeof(Object)) return null;
			// A missing asset of any other type gives a blank placeholder named after the last
			// path segment, unlike Unity's Resources.Load, which returns null.
			var placeholder = type == typeof(Texture2D) ? new Texture2D(100, 100) : (Object)Activator.CreateInstance(type);
			placeholder.name = path.Split('/').Last();
			return placeholder;
		}

		public static T[] LoadAll<T>(string path) where T : Object
		{
			var dir = Path.Combine(Root, path);
			if (!Directory.Exists(dir)) return new T[0];
			return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".meta")).OrderBy(f => f, StringComparer.Ordinal)
				.Select(f => Load(Path.GetRelativePath(Root, Path.ChangeExtension(f, null)).Replace('\\', '/'), typeof(T)) as T)
				.Where(o => o != null).ToArray();
		}

		public static ResourceRequest LoadAsync<T>(string path) where T : Object =>
			new ResourceRequest { loaded = Load(path, typeof(T)), doneFrame = EngineLoop.FrameCount + 1 };

		public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Find<T>(true);

		/// <summary>
		/// This frees nothing, unlike Unity, which unloads assets no longer referenced. It only
		/// reports done on the next frame.
		/// </summary>
		public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation { doneFrame = EngineLoop.FrameCount + 1 };
	}
}
