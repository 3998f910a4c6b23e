using System;
using UnityEngine;
using UnityEngine.UI;

public class PopupWindow : Window 
{
    public Text message;
    public Localizator messageLocalizator;

    public Action<object> ToDoOnClose;

    public object additionalData;

    public Button okButton;

    public void Init(string key, object data = null)
    {
        messageLocalizator.key = key;
        messageLocalizator.Localize();
        additionalData = data;
    }

    public override void OnOpen()
    {
        base.OnOpen();
        SingletonMonoBehaviour<Audio.AudioService>.Instance.Play("show_popup");
    }

    public override void OnClose()
    {
        base.OnClose();
        // The callback is cleared after it runs, so a later close does not run it again; callers
        // must assign it again for each showing.
        if (ToDoOnClose != null)
        {
            ToDoOnClose(additionalData);
            ToDoOnClose = null;
        }
    }
}
