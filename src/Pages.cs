/*
 * Builds the main scrolled pages and switches scrolling on or off as windows open and close.
 * CreatePages puts each configured prefab into the horizontal scroll's content and records any
 * vertical scroll it has. Any window other than "TouchLog" turns off all scrolling. It comes back
 * on only when every other window is closed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class Pages : SingletonMonoBehaviour<Pages>
{
	public List<PageConfig> pageConfigs;
	/// <summary>
	/// The vertical scrolls found on the created pages, while mfScroll is the horizontal pager.
	/// </summary>
	public List<MyFuckingScroll> allScrolls;

	public MyFuckingScroll mfScroll;

	/// <summary>
	/// Each scroll is stopped before it is re-enabled, so no leftover motion continues. Null
	/// entries are skipped, which covers pages that have been destroyed.
	/// </summary>
	public void EnableScroll(bool includingHorizontal)
	{
		for (int i = 0; i < allScrolls.Count; i++)
		{
			if (allScrolls[i] != null)
			{
				allScrolls[i].Stop();
				allScrolls[i].enabled = true;
			}
		}

		if (includingHorizontal)
		{
			mfScroll.Stop();
			mfScroll.enabled = true;
		}
	}

	public void DisableScroll(bool includingHorizontal = false)
	{
		for (int i = 0; i < allScrolls.Count; i++)
		{
			if (allScrolls[i] != null)
			{
				allScrolls[i].Stop();
				allScrolls[i].enabled = false;
			}
		}

		if (includingHorizontal)
		{
			mfScroll.Stop();
			mfScroll.enabled = false;
		}
	}

	/// <summary>
	/// Passing false to SetParent keeps the prefab's local layout instead of its world position.
	/// The anchors are then set to the top-left corner. Every prefab must carry an IPage component,
	/// because page.Init is called without a null check.
	/// </summary>
	public void CreatePages()
	{
		foreach (var p in pageConfigs)
		{
			GameObject o = GameObject.Instantiate(p.prefab);
			o.transform.SetParent(mfScroll.feedRt, false);
			o.name = p.prefab.name;
			MyFuckingScroll ms = o.GetComponent<MyFuckingScroll>();
			if (ms != null)
			{
				allScrolls.Add(ms);
			}

			RectTransform rt = o.transform as RectTransform;
			rt.anchorMin = new Vector2(0f, 1f);
			rt.anchorMax = new Vector2(0f, 1f);
	

			IPage page = o.GetComponent<IPage>();
			page.Init();


			Transform scalableBack = page.GetScalableBack();
			Utils.ScaleForActualAspectRatio(App.Instance.canvasScaler, scalableBack);
		}
	}

	#region Subscription

	protected override void Awake()
	{
		base.Awake();
		WindowManager.Instance.onWindowOpened += OnWindowOpened;
		WindowManager.Instance.onWindowClosed += OnWindowClosed;
	}

	/// <summary>
	/// Unsubscribes only when the window manager still exists, so teardown doesn't touch a manager
	/// that is already gone.
	/// </summary>
	protected override void OnDestroy()
	{
		base.OnDestroy();
		if (WindowManager.DoesInstanceExist())
		{
			WindowManager.Instance.onWindowOpened -= OnWindowOpened;
			WindowManager.Instance.onWindowClosed -= OnWindowClosed;
		}

	}

	private void OnWindowOpened(Window window)
	{
		if (window.windowName != "TouchLog")
		{
			DisableScroll(true);
		}
	}

	/// <summary>
	/// The "TouchLog" window is left out of the count, so it alone never blocks scrolling from
	/// coming back.
	/// </summary>
	private void OnWindowClosed(Window window)
	{
		List<Window> openedWindows = WindowManager.Instance.GetOpenedWindows();
		var w = openedWindows.Find(w1 => w1.windowName == "TouchLog");
		if (w != null)
		{
			openedWindows.Remove(w);
		}
		if (openedWindows.Count == 0)
		{
			EnableScroll(true);
		}
	}

	#endregion

	[Serializable]
	public class PageConfig
	{
		public string name;
		public GameObject prefab;
	}
}
