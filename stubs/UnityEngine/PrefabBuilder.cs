// Stand-in for Unity's prefabs and scene files (the engine can't be had here): a GameObject built from the
// settings file (GAME_SETTINGS): named after the prefab, holding the component of that class name, its
// serialized fields set from the entry, and every still-null Component/GameObject field given a child.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
	public static class PrefabBuilder
	{
		const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
		static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
		static Dictionary<string, JsonElement> settings;
		static readonly HashSet<(Component, string)> setToNull = new HashSet<(Component, string)>();
		static GameObject building;
		static readonly HashSet<GameObject> named = new HashSet<GameObject>();
		static int buildDepth;

		static Dictionary<string, JsonElement> Settings
		{
			get
			{
				if (settings != null) return settings;
				var file = Resources.EnvPath("GAME_SETTINGS", "Settings.json");
				var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
				settings = new Dictionary<string, JsonElement>();
				if (File.Exists(file))
					foreach (var p in JsonDocument.Parse(File.ReadAllText(file), options).RootElement.EnumerateObject()) settings[p.Name] = p.Value;
				return settings;
			}
		}

		// The prefab template (inactive, outside the scene) for a Resources path, or null if nothing describes it.
		public static GameObject Get(string path)
		{
			string name = path.Split('/').Last();
			if (prefabs.TryGetValue(path, out var go)) return go;
			bool known = Settings.TryGetValue(path, out var entry) || Settings.TryGetValue(name, out entry);
			var type = FindType(name);
			if (!known && type == null) return null;
			go = new GameObject(name) { isPrefab = true };
			prefabs[path] = go;
			if (type != null && !typeof(Transform).IsAssignableFrom(type)) go.AddComponent(type);
			if (known) Apply(go, entry, 0);
			foreach (var c in go.components.ToList()) FillObjects(c, 0);
			Extras(go, 0);
			return go;
		}

		// Creates the settings' "Scene" list together (references among them point at each other), then wakes them: prefab names, or {"name", "tag", "parent", "components", fields...}.
		public static GameObject[] SpawnScene()
		{
			var items = Settings["Scene"].EnumerateArray().ToList();
			foreach (var item in items.Where(i => i.ValueKind == JsonValueKind.Object))
				prefabs[item.GetProperty("name").GetString()] = new GameObject(item.GetProperty("name").GetString()) { isPrefab = true };
			var templates = new List<GameObject>();
			foreach (var item in items)
			{
				if (item.ValueKind == JsonValueKind.String) { templates.Add(Get(item.GetString())); continue; }
				var go = prefabs[item.GetProperty("name").GetString()];
				Apply(go, item, 0);
				if (Settings.TryGetValue(go.name, out var entry)) Apply(go, entry, 0);
				foreach (var c in go.components.ToList()) FillObjects(c, 0);
				if (item.TryGetProperty("parent", out var parent)) go.transform.SetParent(prefabs[parent.GetString()].transform, false);
				templates.Add(go);
			}
			var map = new Dictionary<Object, Object>();
			// Only the roots are cloned, and children come along with their parents, so references
			// among the templates are remapped to the clones through map.
			Cloner.Instantiate(templates.Where(t => t.transform.parent == null).ToList(), false, map);
			return templates.Select(t => (GameObject)map[t]).ToArray();
		}

		internal static Type FindType(string name)
		{
			if (types.TryGetValue(name, out var t)) return t;
			t = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(x => x != null).ToArray(); } })
				.Where(x => typeof(Component).IsAssignableFrom(x) && !x.IsAbstract && !x.IsGenericTypeDefinition && (x.FullName == name || x.Name == name || x.FullName.Replace('+', '.') == name))
				.OrderBy(x => x.Namespace != null).FirstOrDefault();
			return types[name] = t;
		}

		static void Apply(GameObject go, JsonElement entry, int depth)
		{
			var (outer, outerDepth) = (building, buildDepth);
			(building, buildDepth) = (go, depth);
			try { ApplyEntry(go, entry); } finally { (building, buildDepth) = (outer, outerDepth); }
		}

		static void ApplyEntry(GameObject go, JsonElement entry)
		{
			foreach (var p in entry.EnumerateObject())
			{
				var v = p.Value;
				switch (p.Name)
				{
					case "name": case "parent": continue;
					case "components":
						foreach (var n in v.EnumerateArray())
						{
							var type = FindType(n.GetString()) ?? throw new ArgumentException("Settings: no component class " + n.GetString());
							if (!typeof(Transform).IsAssignableFrom(type)) go.AddComponent(type);
						}
						continue;
					case "tag": go.tag = v.GetString(); continue;
					case "active": go.active = v.GetBoolean(); continue;
				}
				int dot = p.Name.LastIndexOf('.');
				Component target;
				string member = p.Name.Substring(dot + 1);
				if (dot > 0)
				{
					var type = FindType(p.Name.Substring(0, dot)) ?? throw new ArgumentException("Settings: no component class " + p.Name);
					target = go.GetComponent(type) ?? go.AddComponent(type);
				}
				else target = go.components.LastOrDefault(c => Field(c.GetType(), member) != null || Property(c.GetType(), member) != null) ?? throw new ArgumentException("Settings: no field " + p.Name + " on " + go.name);
				var f = Field(target.GetType(), member);
				var memberType = f?.FieldType ?? Property(target.GetType(), member)?.PropertyType;
				if (typeof(Events.UnityEventBase).IsAssignableFrom(memberType))
				{
					var calls = go.GetComponent<PersistentCalls>() ?? go.AddComponent<PersistentCalls>();
					foreach (var call in v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Select(e => e.GetString()) : new[] { v.GetString() })
						calls.calls.Add(new PersistentCalls.Call { source = target, member = member, target = call });
				}
				else if (f != null) f.SetValue(target, Convert(v, f.FieldType));
				else { var pr = Property(target.GetType(), member); pr.SetValue(target, Convert(v, pr.PropertyType)); }
				if (v.ValueKind == JsonValueKind.Null) setToNull.Add((target, member));
			}
		}

		static FieldInfo Field(Type type, string name)
		{
			for (var t = type; t != null; t = t.BaseType)
			{
				var f = t.GetField(name, Members | BindingFlags.DeclaredOnly);
				if (f != null) return f;
			}
			return null;
		}

		static PropertyInfo Property(Type type, string name)
		{
			var p = type.GetProperty(name, Members);
			return p != null && p.CanWrite ? p : null;
		}

		static object Convert(JsonElement v, Type t)
		{
			if (v.ValueKind == JsonValueKind.Null) return t.IsValueType ? Activator.CreateInstance(t) : null;
			t = Nullable.GetUnderlyingType(t) ?? t;
			if (t == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
			if (t == typeof(bool)) return v.GetBoolean();
			if (t.IsEnum) return v.ValueKind == JsonValueKind.String ? Enum.Parse(t, v.GetString(), true) : Enum.ToObject(t, v.GetInt64());
			if (t.IsPrimitive || t == typeof(decimal)) return System.Convert.ChangeType(v.GetDouble(), t);
			if (typeof(Object).IsAssignableFrom(t)) return Resolve(v.GetString(), t);
			if (t.IsArray)
			{
				var items = v.EnumerateArray().Select(e => Convert(e, t.GetElementType())).ToArray();
				var arr = Array.CreateInstance(t.GetElementType(), items.Length);
				Array.Copy(items, arr, items.Length);
				return arr;
			}
			if (typeof(IList).IsAssignableFrom(t) && t.IsGenericType)
			{
				var list = (IList)Activator.CreateInstance(t);
				foreach (var e in v.EnumerateArray()) list.Add(Convert(e, t.GetGenericArguments()[0]));
				return list;
			}
			if (typeof(IDictionary).IsAssignableFrom(t) && t.IsGenericType)
			{
				var dict = (IDictionary)Activator.CreateInstance(t);
				var args = t.GetGenericArguments();
				foreach (var p in v.EnumerateObject()) dict[System.Convert.ChangeType(p.Name, args[0])] = Convert(p.Value, args[1]);
				return dict;
			}
			object o = Cloner.New(t);
			if (v.ValueKind == JsonValueKind.Array)
			{
				var fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public);
				int i = 0;
				foreach (var e in v.EnumerateArray()) fields[i].SetValue(o, Convert(e, fields[i++].FieldType));
				return o;
			}
			foreach (var p in v.EnumerateObject())
			{
				var f = Field(t, p.Name);
				if (f != null) f.SetValue(o, Convert(p.Value, f.FieldType));
				else Property(t, p.Name)?.SetValue(o, Convert(p.Value, Property(t, p.Name).PropertyType));
			}
			if (!t.IsValueType) Cloner.FillDefaults(o);
			return o;
		}

		static Object Resolve(string name, Type t)
		{
			// References that are not GameObjects or Components are looked up by Resources path,
			// not bound to an asset directly as a Unity scene would bind them.
			if (!typeof(GameObject).IsAssignableFrom(t) && !typeof(Component).IsAssignableFrom(t)) return Resources.Load(name, t);
			// "./name": the child called name of the object the entry describes (made, with its "<path>" entry, if missing); ".": that object.
			if (name.StartsWith("./")) return (Object)Child(building, name.Substring(2), t, buildDepth, true);
			if (name == ".") return t == typeof(GameObject) ? building : typeof(Transform).IsAssignableFrom(t) ? building.transform : building.GetComponent(t);
			var go = GameObject.all.FirstOrDefault(g => g.name == name && !g.isPrefab && !g.destroyed) ?? Get(name)
				?? throw new ArgumentException("Settings: nothing named " + name);
			if (t.IsAssignableFrom(typeof(GameObject))) return go;
			return go.GetComponent(t) ?? go.GetComponentsInChildren<Component>(true).FirstOrDefault(t.IsInstanceOfType);
		}

		static void FillObjects(Component c, int depth)
		{
			// Only components from outside the engine's own assembly get their fields filled, and
			// only down to depth 2, so a chain of nested children stops there.
			if (depth <= 2 && c.GetType().Assembly != typeof(Object).Assembly) FillFields(c, c.gameObject, depth, 0);
		}

		static void FillFields(object holder, GameObject host, int depth, int nest)
		{
			foreach (var f in Cloner.SerializedFields(holder.GetType()))
			{
				var t = f.FieldType;
				var v = f.GetValue(holder);
				if (nest < 2 && v is IList list) { foreach (var e in list) if (e != null && Cloner.IsPlain(e.GetType()) && !e.GetType().IsValueType) FillFields(e, host, depth, nest + 1); continue; }
				if (nest < 2 && v != null && !(v is Object) && !t.IsValueType && Cloner.IsPlain(t)) { FillFields(v, host, depth, nest + 1); continue; }
				// Unlike Unity, where an unassigned serialized reference stays null, a null
				// GameObject or Component field here gets a child named after the field, holding
				// that type. An explicit null for that field in the settings, recorded in
				// setToNull, keeps it null.
				if (v as Object != null || holder is Component hc && setToNull.Contains((hc, f.Name)) || !(t == typeof(GameObject) || typeof(Component).IsAssignableFrom(t))) continue;
				if (t.IsAbstract && !typeof(Transform).IsAssignableFrom(t) || t == typeof(MonoBehaviour) || t == typeof(Behaviour) || t == typeof(Component)) continue;
				f.SetValue(holder, Child(host, f.Name, t, depth, false));
			}
		}

		// The child called name of host (a new one gets the settings entry of its path), holding a t (added if missing); its components filled.
		// Children named in the settings ("./name", "<path>/<name>") are one object; fields of the same name elsewhere each get their own.
		static object Child(GameObject host, string name, Type t, int depth, bool byName)
		{
			var child = host.transform.children.Select(c => c.gameObject).FirstOrDefault(c => c.name == name && (byName || named.Contains(c)));
			if (byName && child != null) named.Add(child);
			if (child == null)
			{
				child = new GameObject(name) { isPrefab = true };
				child.transform.SetParent(host.transform, false);
				if (byName) named.Add(child);
				if (t != typeof(GameObject) && !typeof(Transform).IsAssignableFrom(t)) child.AddComponent(t);
				// "Requires": {"Class": ["Class", ...]}: the components a child made for a field of that class sits with.
				if (Settings.TryGetValue("Requires", out var required) && required.TryGetProperty(t.Name, out var with))
					foreach (var n in with.EnumerateArray()) { var rt = FindType(n.GetString()); if (child.GetComponent(rt) == null) child.AddComponent(rt); }
				if (Settings.TryGetValue(child.path, out var entry)) Apply(child, entry, depth + 1);
			}
			object value = t == typeof(GameObject) ? child : typeof(Transform).IsAssignableFrom(t) ? child.transform : child.GetComponent(t) ?? child.AddComponent(t);
			foreach (var c in child.components.ToList()) FillObjects(c, depth + 1);
			Extras(child, depth + 1);
			return value;
		}

		// Children no field names: each "<path>/<name>" entry of the settings makes one (e.g. a button that only calls a method).
		static void Extras(GameObject go, int depth)
		{
			foreach (var key in Settings.Keys.Where(k => k.StartsWith(go.path + "/") && k.IndexOf('/', go.path.Length + 1) < 0).ToList())
				Child(go, key.Substring(go.path.Length + 1), typeof(GameObject), depth, true);
		}
	}
}
