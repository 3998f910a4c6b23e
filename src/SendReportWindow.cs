/*
 * A window that collects a free-text report and sends it through the Logger, together with a
 * header holding the player id, nickname and build version. Init stores what the report is about
 * and where it came from, and clears the text; OnOpen resets the controls to their idle state.
 * While a send is in progress the button and text field are locked and an animated indicator
 * shows. The Logger callback unlocks them, closes the window, shows any error message and then
 * calls onResult. The window also closes itself when a window named "Console" closes.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class SendReportWindow : Window
{
	public Button sendButton;
	public Animator sendingInProgressIndicator;
	public Text sendButtonText;
	public InputField reportText;
	
	SendReportContent content = SendReportContent.None;
	SendReportSource source = SendReportSource.None;
	Action onResult = null;

	public void Init(SendReportContent content, SendReportSource source, Action onResult = null)
	{
		this.content = content;
		this.source = source;
		this.onResult = onResult;
		reportText.text = string.Empty;
	}

	private void OnEnable() 
    {
        SingletonMonoBehaviour<WindowManager>.Instance.onWindowClosed += OnWindowClosed;
    }

    private void OnDisable() 
    {
        if (SingletonMonoBehaviour<WindowManager>.DoesInstanceExist())
        {
            SingletonMonoBehaviour<WindowManager>.Instance.onWindowClosed -= OnWindowClosed;
        }
    }

    private void OnWindowClosed(Window window)
    {
        if (window.windowName == "Console")
        {
			Close();
        }
    }

	public override void OnOpen ()
	{
		base.OnOpen ();

		sendingInProgressIndicator.gameObject.SetActive(false);
		sendButton.interactable = true;
		sendButtonText.gameObject.SetActive(true);
		reportText.interactable = true;
	}

	public void Send()
	{
		try
		{
			// Each singleton is checked before use, so a missing Cache, Player or App puts "null"
			// in the header instead of throwing.
			bool isCacheExist = SingletonMonoBehaviour<Cache>.DoesInstanceExist() && SingletonMonoBehaviour<Cache>.Instance.state != null;
			bool isPlayerExist = SingletonMonoBehaviour<Player>.DoesInstanceExist() && SingletonMonoBehaviour<Player>.Instance.state != null;
			bool isAppExist = SingletonMonoBehaviour<App>.DoesInstanceExist();
			string nickname = isPlayerExist == true ? SingletonMonoBehaviour<Player>.Instance.state.selfInfo.nickname : "null";
			var sb = new System.Text.StringBuilder();
			sb.Append(string.Format("PlayerId : {0}\n", isCacheExist == true ? SingletonMonoBehaviour<Cache>.Instance.state.playerId.ToString() : "null"));
			sb.Append(string.Format("Nickname : {0}\n", nickname));
			sb.Append(string.Format("Build version : {0}\n", isAppExist == true ? SingletonMonoBehaviour<App>.Instance.VersionFullString : "null"));
			
			sendingInProgressIndicator.gameObject.SetActive(true);
			sendingInProgressIndicator.Play("PlayFrames", 0, 0);
			sendButton.interactable = false;
			sendButtonText.gameObject.SetActive(false);
			reportText.interactable = false;
			
			SingletonMonoBehaviour<Logger>.Instance.SendReport(
				nickname, 
				sb.ToString(),
				reportText.text, 
				content, 
				source, 
				(success, errorMessage) => 
				{
					reportText.interactable = true;
					sendButton.interactable = true;
					sendingInProgressIndicator.gameObject.SetActive(false);
					sendButtonText.gameObject.SetActive(true);
					
					// The window closes before any error message is shown, on success and failure
					// alike.
					Close();
					
					if (string.IsNullOrEmpty(errorMessage) == false)
					{
						MessagePool.Instance.GetMessage("System", errorMessage, "Show");
					}

					if (onResult != null)
						onResult();
				}
			);
		}
		catch(Exception e)
		{
			// Errors raised while building the header or starting the send are logged and then
			// rethrown to the caller.
			Debug.LogError(e.Message);
			throw e;
		}
	}
}
