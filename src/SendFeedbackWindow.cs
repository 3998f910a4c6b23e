/*
 * Collects a free-text feedback message and sends it as a report through Logger. Init stores a
 * finish callback and finds the CanvasScaler that Update uses to lift the panel above the
 * on-screen keyboard. The send, cancel and close handlers each advance the cached rate state, save
 * the cache, run the finish callback, close the window and log a RateGame analytics event.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class SendFeedbackWindow : Window
{
    [SerializeField] InputField inputField;
    [SerializeField] Animator   sendingInProgressIndicator;
    [SerializeField] Button     sendButton;
    [SerializeField] Text       sendButtonText;
    [SerializeField] InputField reportText;
    [SerializeField] RectTransform window;

    Action finishAction = null;

    private CanvasScaler canvasScaler;

    public void Init(Action finishAction)
    {
        this.finishAction = finishAction;

        if (canvasScaler == null)
            canvasScaler = FindObjectOfType<CanvasScaler>();
    }

    /// <summary>
    /// Returns how many screen pixels the keyboard hides: it gets the visible display frame of the
    /// Android view and subtracts that frame's height from Screen.height.
    /// </summary>
    int KeyboardHeight()
    {
        using (AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
        {
            AndroidJavaObject javaObject = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity").Get<AndroidJavaObject>("mUnityPlayer").Call<AndroidJavaObject>("getView");
            using (AndroidJavaObject rect = new AndroidJavaObject("android.graphics.Rect"))
            {
                javaObject.Call("getWindowVisibleDisplayFrame", rect);
                return Screen.height - rect.Call<int>("height");
            }
        }
    }

    void Update()
    {
        if (TouchScreenKeyboard.visible)
        {
            Vector2 windowSize = GetComponent<RectTransform>().rect.size;

            Vector2 panelSize = window.sizeDelta;

            // Hides the native input strip shown above the keyboard, because the panel itself is
            // moved into view instead.
            TouchScreenKeyboard.hideInput = true;

            // Keyboard height as a fraction of the screen is scaled by 1.25 and converted to
            // canvas reference units, and topY then adds half the panel height minus half the root
            // height. Example: a 1920 px screen with a 768 px keyboard and a reference height of
            // 1920 gives a shift of 960; with a root of 1920 and a panel of 800, topY = 960 + (400
            // − 960) = 400.
            float shift = (1.25f * KeyboardHeight() / Screen.height) * canvasScaler.referenceResolution.y;
            float topY  =  shift + (panelSize.y / 2 - windowSize.y / 2);

            // Only a positive offset moves the panel up; otherwise it stays at zero.
            if (topY > 0f)
                window.anchoredPosition = new Vector2(0, topY);
            else
                window.anchoredPosition = new Vector2(0, 0);
        }
        else
            window.anchoredPosition = new Vector2(0, 0);
    }

    public void OnSendButtonPressed()
    {
        // The flag and rate state are saved before the request is made, so they persist even if
        // sending fails.
        SingletonMonoBehaviour<Cache>.Instance.state.feedbackSended = true;
        SingletonMonoBehaviour<Cache>.Instance.state.IncrementRateState();
        SingletonMonoBehaviour<Cache>.Instance.Save();
        string _feedbackText = inputField.text;

        sendingInProgressIndicator.gameObject.SetActive(true);
        sendingInProgressIndicator.Play("PlayFrames", 0, 0);

        sendButton.interactable = false;
        reportText.interactable = false;

        sendButtonText.gameObject.SetActive(false);

        // Each singleton is checked before use; a missing one puts the literal text "null" into
        // the report header.
        bool cacheExist = SingletonMonoBehaviour<Cache>.DoesInstanceExist() && SingletonMonoBehaviour<Cache>.Instance.state != null;

        bool playerExist = SingletonMonoBehaviour<Player>.DoesInstanceExist() && SingletonMonoBehaviour<Player>.Instance.state != null;

        bool appExist = SingletonMonoBehaviour<App>.DoesInstanceExist();

        string nickName = playerExist ? SingletonMonoBehaviour<Player>.Instance.state.selfInfo.nickname : "null";

        StringBuilder sb = new StringBuilder();
        sb.Append(String.Format("PlayerId : {0}\n", cacheExist ? SingletonMonoBehaviour<Cache>.Instance.state.playerId.ToString() : "null"));
        sb.Append(String.Format("Nickname : {0}\n", nickName));
        sb.Append(String.Format("Build version : {0}\n", appExist ? SingletonMonoBehaviour<App>.Instance.VersionFullString : "null"));

        // The callback restores the sending UI and shows any error message. The finish action and
        // Close run straight after this call and do not wait for the callback.
        SingletonMonoBehaviour<Logger>.Instance.SendReport(nickName, sb.ToString(), _feedbackText, SendReportContent.NoLogs, SendReportSource.RateWindow, delegate(bool success, string errorMessage)
        {
            sendingInProgressIndicator.gameObject.SetActive(false);
            reportText.interactable = true;
            sendButton.interactable = true;
            sendButtonText.gameObject.SetActive(true);

            if (!String.IsNullOrEmpty(errorMessage))
                MessagePool.Instance.GetMessage("System", errorMessage, "Show");
        });

        RunFinishAction();
        Close();

        SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.RateGame, new System.Collections.Generic.Dictionary<string, object>
        {
        	{ "State", "FeedbackSended" }
        });
    }

    public void OnCancelButtonPressed()
    {
        SingletonMonoBehaviour<Cache>.Instance.state.IncrementRateState();
        SingletonMonoBehaviour<Cache>.Instance.Save();
        RunFinishAction();
        Close();

        SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.RateGame, new System.Collections.Generic.Dictionary<string, object>
        {
        	{ "State", "FeedbackCanceled" }
        });
    }

    public void OnCloseButtonPressed()
    {
        SingletonMonoBehaviour<Cache>.Instance.state.IncrementRateState();
        SingletonMonoBehaviour<Cache>.Instance.Save();
        RunFinishAction();
        Close();

        // This is logged after IncrementRateState, so the value sent is the already incremented
        // rate state.
        SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.RateGame, new System.Collections.Generic.Dictionary<string, object>
        {
        	{ "State",  SingletonMonoBehaviour<Cache>.Instance.state.rateState.ToString()}
        });
    }

    /// <summary>
    /// Runs the callback from Init at most once: it is nulled after the call, so any later button
    /// press does not run it again.
    /// </summary>
    void RunFinishAction()
    {
        if (finishAction != null)
        {
            finishAction();
            finishAction = null;
        }
    }
}
