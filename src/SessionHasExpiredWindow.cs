using Newtonsoft.Json.Linq;
using UnityEngine;
using Audio;
using System;

/// <summary>
/// Logs in again with the cached access credentials to get a fresh session, reloads the player
/// state, then either moves the player to battle or replays the request that failed.
/// </summary>
public class SessionHasExpiredWindow : Window {

	public Action OnRepeat;

	public void Init() {
		Debug.Log ("[ReSID, Started]");
		LoginService.Instance.LoginPlayer (SingletonMonoBehaviour<Cache>.Instance.state.accessId, SingletonMonoBehaviour<Cache>.Instance.state.accessType, OnLogin);
	}

	public override void OnOpen() {
		base.OnOpen();
		SingletonMonoBehaviour<AudioService>.Instance.Play("show_popup");
	}

	private void OnLogin(HttpRequest httpRequest, JObject jResponse) {
		// Both fields are read without checks; a response missing either of them throws here and
		// the window stays open.
		string sessionId = jResponse["session_id"].Value<string>();
		string metaGameUrl = jResponse["service_info"].Value<string>();

		Player.Instance.sessionId = sessionId;
		Player.Instance.metaGameUrl = metaGameUrl;
		GameService.Instance.Init (metaGameUrl);
		// The player info is requested only after the balance has been refreshed, so the state is
		// built on current balance data.
		GameService.Instance.ActualizeBalance (() => {
			GameService.Instance.Player_GetInfo(OnGetInfo);	
		});
	}

	public void OnGetInfo (HttpRequest httpRequest, JObject response) {
		Player.Instance.state = response.ToObject<Player.State>();

		Player.Instance.LoadCache();
		Player.Instance.UpdateCards();

		// Если на сервере игрок в бою, перенесём его в бой
		if (Player.Instance.state.battleServiceInfo != null) {
			SingletonMonoBehaviour<AudioService>.Instance.Stop("music_background_menu");
			Loader.Instance.LoadScene ("Battle");
			SceneBridge.RecievedChestType = 0;
			SceneBridge.PreviousScene = Scene.MetaGame;
			Debug.Log ("[ReSID, Ended, Go to battle]");
		} else {
			if (SingletonMonoBehaviour<MetaGameUI>.DoesInstanceExist()) {
				SingletonMonoBehaviour<MetaGameUI>.Instance.SetValues ();
			}

			if (OnRepeat != null) {
				Debug.Log ("[ReSID, repeat original request]");
				OnRepeat();
			}
			Debug.Log ("[ReSID, Ended]");
		}
		Close ();
	}
}
