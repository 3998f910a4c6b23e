/*
 * Pool of UI messages with one static instance. Messages are drawn from the shared pool logic and
 * placed under the tagged UI canvas unless another parent is given. A matching message that is
 * already showing can be shown again instead of adding a second copy.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class MessagePool : Pool
{
	private static MessagePool instance;
	public static MessagePool Instance 
	{
		get { return instance; }
	}

	private GameObject canvasGo;

	protected override void Awake() 
	{
		base.Awake();

		if (instance != null) 
		{
			Debug.LogError("More than one instance of MessagePool");
		}
		else 
		{
			instance = this;
		}

		// This is run by hand here so that canvasGo is set for the scene that is already open.
		OnLevelWasLoaded(0);
	}

	void OnDestroy() 
	{
		if (instance == this)
		{
			instance = null;
		}
	}

	void OnLevelWasLoaded(int level) 
	{
		canvasGo = GameObject.FindWithTag("UICanvas");
	}

	public Message GetMessage(string messageName, string messageText, string stateName = "Show", bool restartIfAlreadyActive = true, Transform parent = null) 
	{
		Message message = null;

		// Backslashes become line breaks, so "Line1\Line2" shows on two lines. The matching below
		// compares against this converted text.
		messageText = messageText != null ? messageText.Replace('\\', '\n') : null;

		if (restartIfAlreadyActive) 
		{
			GameObject messageGo = GetActiveObjects(messageName).Find(ao => ao.GetComponent<Message>().messageText.text == messageText);

			if (messageGo != null) 
			{
				message = messageGo.GetComponent<Message>();
			}
		}

		if (message == null) 
		{
			GameObject go = PullOutObject(messageName, Vector3.zero, parent != null ? parent : canvasGo.transform);
			go.transform.SetAsLastSibling();

			message = go.GetComponent<Message>();

			if (!string.IsNullOrEmpty(messageText)) 
			{
				message.messageText.text = messageText;
			}
		}

		message.Show(stateName);
		
		return message;
	}

	public void ReturnMessage(Message message) 
	{
		ReturnObjectToPool(message.gameObject);
	}
}
