using System;
using UnityEngine;
using UnityEngine.UI;

public class LoginIsDuplicatedWindow: Window
{ 
    public Action ToDoOnClose = null;    

    public override void OnOpen()
    {
        base.OnOpen();
        Audio.AudioService.Instance.Play("show_popup");
    }

    public override void OnClose()
    {
        base.OnClose();
        // The callback is cleared after it runs so it fires at most once for each time it is set.
        if (ToDoOnClose != null)
        {
            ToDoOnClose();
            ToDoOnClose = null;
        }
    }
}
