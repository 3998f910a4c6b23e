/*
 * Manages UI windows made from a list of prefabs. Awake instantiates each prefab hidden under its
 * root. Open shows a window found by component type, creating one if none exists, and brings it to
 * the front; Close and CloseAll hide windows. Lookups scan the direct children of the two roots,
 * so every child there must carry a Window component. onWindowOpened and onWindowClosed fire only
 * when a window actually changes state.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class WindowManager : SingletonMonoBehaviour<WindowManager>
{
	[Serializable]
	public class WindowPrefabBundle
	{
		public string name;
		public GameObject prefab;
		public bool system;
	}

	public List<WindowPrefabBundle> windowsPrefabs;

	private RectTransform windowsParent;
	private RectTransform systemWindowsParent;
	private GameObject canvasGo;

	public Action<Window> onWindowOpened;
	public Action<Window> onWindowClosed;

	protected override void Awake() 
	{
		base.Awake();

		// Both roots are optional; a window marked system goes under SystemWindowsRoot, the rest
		// under WindowsRoot, and a missing root is replaced by the other one.
		canvasGo = GameObject.FindWithTag("UICanvas");

		GameObject windowsRootGo = GameObject.FindWithTag("WindowsRoot");
		GameObject systemWindowsRootGo = GameObject.FindWithTag("SystemWindowsRoot");

		if (windowsRootGo != null) 
		{
			windowsParent = windowsRootGo.transform as RectTransform;
		}

		if (systemWindowsRootGo != null) 
		{
			systemWindowsParent = systemWindowsRootGo.transform as RectTransform;
		}

		foreach (WindowPrefabBundle windowPrefabBundle in windowsPrefabs) 
		{
			// Each bundle is created once up front and hidden, and Open later reuses these
			// instances instead of instantiating new ones.
			Window window = CreateWindow(windowPrefabBundle.name);
			window.gameObject.SetActive(false);
		}
	}

	private RectTransform GetParentFor(WindowPrefabBundle bundle) 
	{
		RectTransform parent = bundle.system ? systemWindowsParent : windowsParent;
		// If neither root exists, the result is null, so SetParent places the window at the scene
		// root.
		return parent != null ? parent : (bundle.system ? windowsParent : systemWindowsParent);
	}

	private Window CreateWindow(string windowName) 
	{
		Window window = null;

		WindowPrefabBundle prefabBundle = windowsPrefabs.Find(bundle => bundle.name == windowName);

		if (prefabBundle != null) 
		{
			GameObject windowGo = Instantiate(prefabBundle.prefab);
			windowGo.name = windowName;
			windowGo.transform.SetParent(GetParentFor(prefabBundle), false);

			window = windowGo.GetComponent<Window>();
			window.windowName = windowName;
		}

		return window;
	}

	private T CreateWindow<T>() where T : Window 
	{
		T window = null;

		// The first bundle whose prefab carries T is chosen, so two prefabs with the same window
		// type resolve to the earlier one.
		WindowPrefabBundle prefabBundle = windowsPrefabs.Find(bundle => bundle.prefab.GetComponent<T>() != null);

		if (prefabBundle != null) 
		{
			GameObject windowGo = Instantiate(prefabBundle.prefab);
			windowGo.name = prefabBundle.name;
			windowGo.transform.SetParent(GetParentFor(prefabBundle), false);

			window = windowGo.GetComponent<T>();
			window.windowName = prefabBundle.name;
		}

		return window;
	}

	public T Open<T>() where T : Window 
	{
		// GetWindow also finds hidden windows, so a window made in Awake is reactivated here
		// instead of duplicated.
		T window = GetWindow<T>();

		if (window != null) 
		{
			if (!window.gameObject.activeSelf) 
			{
				window.gameObject.SetActive(true); 
				window.OnOpen();

				if (onWindowOpened != null) 
				{
					onWindowOpened(window);
				}
			}
		}
		else 
		{
			window = CreateWindow<T>();
			window.OnOpen();

			if (onWindowOpened != null) 
			{
				onWindowOpened(window);
			}
		}

		// Moving to the last sibling draws the window above its siblings under the same root, even
		// when it was already open.
		window.transform.SetAsLastSibling();

		return window;
	}

	public T GetWindow<T>() where T : Window 
	{
		T window = null;
		
		// windowsParent is searched before systemWindowsParent, and the first child carrying T
		// wins.
		List<RectTransform> parents = new List<RectTransform>() {windowsParent, systemWindowsParent};
		
		foreach (RectTransform parent in parents) 
		{
			if (parent == null)
				continue;

			foreach (Transform t in parent) 
			{
				T w = t.gameObject.GetComponent<T>();

				if (w != null) 
				{
					window = w;
					break;
				}
			}

			if (window != null)
				break;
		}

		return window;
	}

	public bool IsWindowOpened<T>() where T : Window 
	{
		T window = GetOpenedWindow<T>();
		return window != null;
	}

	public bool IsAnyWindowOpened() 
	{
		return GetOpenedWindows().Count > 0;
	}

	/// <summary>
	/// Unlike GetWindow, this sees only active windows, so a hidden instance counts as not opened.
	/// </summary>
	public T GetOpenedWindow<T>() where T : Window 
	{
		T result = GetOpenedWindows().Find(w => w is T) as T;
		return result;
	}

	public List<Window> GetOpenedWindows() 
	{
		List<Window> result = new List<Window>();
		List<RectTransform> parents = new List<RectTransform>() {windowsParent, systemWindowsParent};

		foreach (RectTransform parent in parents) 
		{
			if (parent == null)
				continue;

			foreach (Transform t in parent) 
			{
				Window w = t.gameObject.GetComponent<Window>();

				if (w.gameObject.activeSelf) 
				{
					result.Add(w);
				}
			}
		}

		return result;
	}

	public void Close(Window window) 
	{
		if (window == null)
			return;

		if (window.gameObject.activeSelf) 
		{
			// OnClose runs while the window is still active; then it is hidden and listeners are
			// told.
			window.OnClose();
			window.gameObject.SetActive(false);

			if (onWindowClosed != null) 
			{
				onWindowClosed(window);
			}
		}
	}

	public void Close<T>() where T : Window 
	{
		Window window = GetOpenedWindow<T>();

		if (window != null) 
		{
			Close(window);
		}
	}
	
	public void CloseAll() 
	{
		List<RectTransform> parents = new List<RectTransform>() {windowsParent, systemWindowsParent};
		
		foreach (RectTransform parent in parents) 
		{
			if (parent == null)
				continue;

			// Windows are only deactivated, not removed, so iterating the children while closing
			// them is unaffected.
			foreach (Transform t in parent) 
			{
				Window window = t.gameObject.GetComponent<Window>();

				if (window.gameObject.activeSelf) 
				{
					window.OnClose();
					window.gameObject.SetActive(false);

					if (onWindowClosed != null) 
					{
						onWindowClosed(window);
					}
				}
			}
		}
	}
}
