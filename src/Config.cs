/*
 * Wraps a Newtonsoft JObject whose top-level parameters are read and written by name. A missing or
 * null parameter reads as a default: null, 0, the given bool, an empty Config or an empty list.
 * GetParameterAsList builds each element through IConfigSerializable, as InvoceData does, and
 * ToJson writes the object back as compact JSON.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// A JSON object read and written by parameter name; a missing parameter reads as the default.
/// </summary>
public class Config {
	private JObject root;

	public Config() {
		root = new JObject();
	}

	public Config(IDictionary parameters) : this() {
		foreach (DictionaryEntry parameter in parameters) {
			// A null value becomes an explicit JSON null; others are converted with
			// JToken.FromObject.
			root[parameter.Key.ToString()] = parameter.Value == null ? JValue.CreateNull() : JToken.FromObject(parameter.Value);
		}
	}

	private Config(JObject root) {
		// A null root gives an empty object, so GetParameterAsConfig of an absent or non-object
		// parameter reads as an empty config.
		this.root = root ?? new JObject();
	}

	/// <summary>
	/// With throwOnError false, text that is not a JSON object gives an empty config.
	/// </summary>
	public static Config Create(string json, bool throwOnError = true) {
		try {
			return new Config(JObject.Parse(json));
		} catch (JsonException) {
			if (throwOnError) {
				throw;
			}
			return new Config();
		}
	}

	public string GetParameterAsString(string name) {
		JToken token = root[name];
		if (token == null || token.Type == JTokenType.Null) {
			return null;
		}
		// Scalars convert straight to string, e.g. 5 gives "5"; objects and arrays come back as
		// compact JSON text.
		return token is JValue ? (string)token : token.ToString(Formatting.None);
	}

	public int GetParameterAsInt(string name) {
		JToken token = root[name];
		return token == null || token.Type == JTokenType.Null ? 0 : token.Value<int>();
	}

	public bool GetParameterAsBool(string name, bool defaultValue = false) {
		JToken token = root[name];
		return token == null || token.Type == JTokenType.Null ? defaultValue : token.Value<bool>();
	}

	public Config GetParameterAsConfig(string name) {
		return new Config(root[name] as JObject);
	}

	public List<T> GetParameterAsList<T>(string name) where T : IConfigSerializable<T>, new() {
		List<T> list = new List<T>();
		JArray items = root[name] as JArray;
		if (items != null) {
			foreach (JToken item in items) {
				// An element that is not an object deserializes from an empty config.
				list.Add(new T().Deserialize(new Config(item as JObject)));
			}
		}
		return list;
	}

	public void SetParameterAsString(string name, string value) {
		root[name] = value;
	}

	public void SetParameterAsInt(string name, int value) {
		root[name] = value;
	}

	public void SetParameterAsBool(string name, bool value) {
		root[name] = value;
	}

	public void SetParameterAsConfig(string name, Config value) {
		root[name] = value.root;
	}

	public string ToJson() {
		return root.ToString(Formatting.None);
	}
}
