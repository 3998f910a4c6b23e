/*
 * The base for managed windows: OnOpen fires the "Open" trigger when an Animator is present, and
 * OnClose notifies the OnClosing subscribers. Close asks WindowManager to close the window, and
 * IsOpened checks whether it is in the manager's list of opened windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public abstract class Window : MonoBehaviour
{
    [HideInInspector]
    public string windowName;

    public Action<Window> OnClosing;

    public virtual void OnOpen()
    {
        var animator = GetComponent<Animator>();
        if (animator != null)
        {
            animator.SetTrigger("Open");
        }
    }

    public virtual void OnClose()
    {
        if (OnClosing != null)
        {
            OnClosing(this);
        }
    }

    public virtual void Close()
    {
        SingletonMonoBehaviour<WindowManager>.Instance.Close(this);
    }

    public bool IsOpened()
    {
        IEnumerable<Window> windows = SingletonMonoBehaviour<WindowManager>.Instance.GetOpenedWindows();
        bool isOpened = windows.Contains(this);
        return isOpened;
    }
}
