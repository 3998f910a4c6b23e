/*
 * A confirmation popup with a title and a message: Init localizes both texts, and OkClicked runs
 * onOk and then closes.
 */
using UnityEngine.UI;
using System;

public class StartBattleAnywayWindow : Window
{
    public Localizator message;
    public Localizator title;

    public Action onOk;

    public void Init(string titleKey, string messageKey)
    {
        message.key = messageKey;
        message.Localize();

        title.key = titleKey;
        title.Localize();

    }

    public void OkClicked()
    {
        if (onOk != null)
        {
            onOk();
        }
        Close();
    }

    public override void OnOpen()
    {
        base.OnOpen();
        SingletonMonoBehaviour<Audio.AudioService>.Instance.Play("show_popup");
    }

    public override void OnClose()
    {
        base.OnClose();
        // Every close clears onOk, so it must be set again before each showing, and a close
        // without OK drops it.
        onOk = null;
    }
}
