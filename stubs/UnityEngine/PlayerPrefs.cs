// Stand-in for UnityEngine's PlayerPrefs (the engine can't be had here): string values kept in a JSON
// file under persistentDataPath.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
	public class PlayerPrefs
	{
		static Dictionary<string, string> values;
		static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

		static Dictionary<string, string> Values => values ??= File.Exists(FilePath)
			? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();

		public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var v) ? v : defaultValue;
		public static void SetString(string key, string value) { Values[key] = value; Save(); }
		public static void DeleteAll() { Values.Clear(); Save(); }
		static void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
	}
}
