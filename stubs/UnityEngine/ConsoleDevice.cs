// Stand-in for the player's device (the engine can't be had here): command lines from a script file and
// standard input drive the pointer, keys and text fields between frames; `screen` prints the active UI.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
	public static class ConsoleDevice
	{
		static readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
		static readonly List<KeyCode> pressed = new List<KeyCode>();
		static float busyUntil;
		static bool holding;
		static string until;

		// Queues the script's lines (if any), then reads standard input on a background thread.
		public static void Start(string scriptPath, bool readStdin)
		{
			if (scriptPath != null) foreach (var line in File.ReadAllLines(scriptPath)) commands.Enqueue(line);
			if (!readStdin) return;
			new Thread(() => { string line; while ((line = Console.In.ReadLine()) != null) commands.Enqueue(line); }) { IsBackground = true }.Start();
		}

		internal static void Tick()
		{
			foreach (var k in pressed) Input.Release(k);
			pressed.Clear();
			if (until != null)
			{
				bool found = Lookup(until) != null;
				if (!found && Time.realtimeSinceStartup < busyUntil) return;
				if (!found) Write("error: until " + until + " timed out");
				until = null;
				busyUntil = 0;
			}
			if (Time.realtimeSinceStartup < busyUntil) return;
			if (holding) { holding = false; Input.Release(KeyCode.Mouse0); }
			string line;
			do { if (!commands.TryDequeue(out line)) return; line = line.Trim(); } while (line.Length == 0 || line.StartsWith("#"));
			Write("> " + line);
			try { Execute(line); } catch (Exception e) { Write("error: " + e.Message); }
		}

		static void Execute(string line)
		{
			var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
			string arg = parts.Length > 1 ? parts[1] : null;
			switch (parts[0])
			{
				case "click": Click(Find(line.Substring(5).Trim())); break;
				case "type":
					var field = Find(arg).GetComponentInChildren<InputField>() ?? throw new ArgumentException("no input field in " + arg);
					field.text = parts.Length > 2 ? parts[2] : "";
					field.onEndEdit.Invoke(field.text);
					break;
				case "key":
					var key = Enum.Parse<KeyCode>(arg, true);
					Input.Press(key);
					pressed.Add(key);
					break;
				case "hold":
					var nums = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
					Input.mousePosition = new Vector3(nums[0], nums[1], 0f);
					Input.Press(KeyCode.Mouse0);
					holding = true;
					busyUntil = Time.realtimeSinceStartup + nums[2];
					break;
				case "until":
					var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
					float seconds = 30f;
					bool timed = words.Length > 2 && float.TryParse(words[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
					until = string.Join(" ", words.Skip(1).Take(words.Length - (timed ? 2 : 1)));
					busyUntil = Time.realtimeSinceStartup + (timed ? seconds : 30f);
					break;
				case "wait": busyUntil = Time.realtimeSinceStartup + float.Parse(arg, CultureInfo.InvariantCulture); break;
				case "screen": Write(PrintScreen()); break;
				case "quit": Application.Quit(); break;
				default: throw new ArgumentException("unknown command " + parts[0]);
			}
		}

		static List<GameObject> Matches(string name) => GameObject.all.Where(g => g.activeInHierarchy && (g.name == name || g.path == name || g.path.EndsWith("/" + name))).ToList();

		static GameObject Find(string name) => Lookup(name) ?? throw new ArgumentException("no active object " + name);

		static GameObject Lookup(string name)
		{
			// "NAME#N": the N-th active match, in the order the objects were made.
			int hash = name.LastIndexOf('#');
			if (hash > 0 && int.TryParse(name.Substring(hash + 1), out int n)) return Matches(name.Substring(0, hash)).ElementAtOrDefault(n - 1);
			var found = Matches(name);
			return found.LastOrDefault(g => g.GetComponent<IEventSystemHandler>() != null) ?? found.LastOrDefault();
		}

		static void Click(GameObject target)
		{
			var data = new PointerEventData(null) { position = Input.mousePosition };
			Send<IPointerDownHandler>(target, h => h.OnPointerDown(data));
			Send<IPointerUpHandler>(target, h => h.OnPointerUp(data));
			Send<IPointerClickHandler>(target, h => h.OnPointerClick(data));
		}

		static void Send<T>(GameObject target, Action<T> call)
		{
			for (var t = target.transform; t != null; t = t.parent)
			{
				var handlers = t.GetComponents<T>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToArray();
				if (handlers.Length == 0) continue;
				foreach (var h in handlers) try { call(h); } catch (Exception e) { Debug.LogException(e); }
				return;
			}
		}

		static string PrintScreen()
		{
			var sb = new StringBuilder("screen:\n");
			foreach (var root in GameObject.all.Where(g => g.transform.parent == null && g.activeInHierarchy).ToList()) Print(root, 1, sb);
			return sb.ToString().TrimEnd();
		}

		static bool Print(GameObject g, int depth, StringBuilder sb)
		{
			if (!g.activeInHierarchy) return false;
			var info = new List<string>();
			foreach (var c in g.components.OfType<Behaviour>().Where(c => c.enabled))
				switch (c)
				{
					case Text t when t.text != "": info.Add("\"" + t.text.Replace("\n", "\\n") + "\""); break;
					case Button b: info.Add(b.interactable ? "[button]" : "[button, disabled]"); break;
					case Toggle t: info.Add(t.isOn ? "[toggle on]" : "[toggle off]"); break;
					case InputField f: info.Add("[input \"" + f.text + "\"]"); break;
					case IPointerClickHandler _: case IPointerDownHandler _: if (!info.Contains("[button]")) info.Add("[button]"); break;
				}
			var children = new StringBuilder();
			bool any = false;
			foreach (Transform child in g.transform) any |= Print(child.gameObject, depth + 1, children);
			if (info.Count == 0 && !any) return false;
			sb.Append(new string(' ', depth * 2)).Append(g.name);
			if (info.Count > 0) sb.Append(' ').Append(string.Join(" ", info));
			sb.Append('\n').Append(children);
			return true;
		}

		static void Write(string text) { lock (typeof(Debug)) Console.WriteLine(text); }
	}
}
