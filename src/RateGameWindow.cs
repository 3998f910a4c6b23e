/*
 * Runs the rate-the-game prompt. Opening it stores the time it was shown, and each button either
 * marks the game Rated, advances the rate state, or hands off to a feedback window. The finish
 * callback given to Init runs at most once here or is passed on to the feedback window.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class RateGameWindow : Window {
	private System.Action finishAction;

	public void Init(System.Action finishAction) {
		this.finishAction = finishAction;
	}

    public override void OnOpen()
    {
        base.OnOpen();
        // The prompt time is saved as soon as the window opens, whatever the player chooses.
        Cache.Instance.state.lastRateDate  = ServerTimer.Instance.CurrentTime;
        Cache.Instance.Save();
    }

	public void OnRateButtonPressed() {
		// Opens the store page built from the application's bundle identifier, marks the state
		// Rated and saves before running the callback.
		Application.OpenURL("https://play.google.com/store/apps/details?id=" + Application.bundleIdentifier);

        Cache.Instance.state.rateState = RateState.Rated;
        Cache.Instance.Save();

		RunFinishAction();
		Close();
		SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.RateGame,
			new Dictionary<string, object>()
			{
				{ "State", Cache.Instance.state.rateState.ToString() }
			});
	}

	public void OnCancelButtonPressed() {
		SendFeedbackWindow window = WindowManager.Instance.Open<SendFeedbackWindow>();
		window.Init(finishAction);
		// The callback moves to the feedback window and is cleared here so this window cannot also
		// run it.
		finishAction = null;

		Close();
	}

	public void OnCloseButtonPressed() {
		// Closing without choosing advances the stored rate state; the logged value is the state
		// after that change.
		Cache.Instance.state.IncrementRateState();
		Cache.Instance.Save();

		RunFinishAction();
		Close();
		SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.RateGame,
			new Dictionary<string, object>()
			{
				{ "State", Cache.Instance.state.rateState.ToString() }
			});
	}

	/// <summary>
	/// The callback is cleared after it runs, so a second call does nothing.
	/// </summary>
	private void RunFinishAction() {
		if (finishAction != null) {
			finishAction();
			finishAction = null;
		}
	}
}
