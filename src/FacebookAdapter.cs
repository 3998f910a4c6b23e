/*
 * Wraps the Facebook Unity SDK in one component that queues requests and runs them one at a time.
 * Callers add FacebookRequest items through Request. A coroutine on a hidden handler object wakes
 * every quarter second, retries SDK initialization while the SDK is not ready, takes the next
 * request and starts it in RequestInit. An SDK callback or the image download loop then moves the
 * request to a done state, and RequestDone broadcasts the events that FacebookRequestEx.Events
 * maps to that request. Results go into a shared FacebookState holding the player, friends and
 * loaded sprites, and two login flags persist through PlayerPrefs.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using Facebook.Unity;
using Facebook.MiniJSON;
using UnityEngine;
using UnityEngine.UI;

public class FacebookAdapter : SingletonMonoBehaviour<FacebookAdapter> {
	/// <summary>
	/// Reads the SDK live. UpdateState compares it with the cached State.IsLoggedCurrent to notice
	/// a logout that happened outside the adapter.
	/// </summary>
	public bool IsLoggedActual { get { return FB.IsLoggedIn; } }

	public FacebookState State { get; private set; }

	/// <summary>
	/// FIFO queue of pending requests. The head is taken only when RequestCurrent is empty, and
	/// Request can put a PLAYER_LOGIN at the front.
	/// </summary>
	private List<FacebookRequest> Requests { get; set; }

	private MonoBehaviour Handler { get; set; }

	/// <summary>
	/// Init creates a key for each of the four event ids, so Subscribe and OnFacebookEvent can
	/// index the dictionary directly.
	/// </summary>
	private Dictionary<FacebookEventId, List<FacebookEventSubscribe>> Subscriptions;

	/// <summary>
	/// Caps how many times Initialize may run. Init resets it to 25.
	/// </summary>
	private int initializeAttemts = 25;
	private bool isInitializationProcess = false;
	private float initializeTime;

	/// <summary>
	/// The single request in progress. SDK callbacks write its state directly, so only one request
	/// may wait on the SDK at a time.
	/// </summary>
	public FacebookRequest RequestCurrent;

	protected override void Awake () {
		base.Awake ();
		Debug.Log ("FacebookAdapter.Awake()");
		Init ();
	}

	/// <summary>
	/// Rebuilds the queue, the state and the subscriptions, so any earlier subscribers are dropped.
	/// Each call creates a new handler object and starts UpdateState on it, then makes the first
	/// initialization attempt.
	/// </summary>
	public FacebookAdapter Init() {
		Debug.Log ("[FACEBOOK] INIT");
		Requests = new List<FacebookRequest> ();
		State = new FacebookState () {
			player = new FacebookPlayerInfo (),
			friends = new Dictionary<string, FacebookPlayerInfo> (),
			images = new Dictionary<string, Sprite>()
		};
		Subscriptions = new Dictionary<FacebookEventId, List<FacebookEventSubscribe>> {
			{ FacebookEventId.PLAYER_LOGIN_STATE_UPDATED, new List<FacebookEventSubscribe>() },
			{ FacebookEventId.PLAYER_AVATAR_UPDATED, new List<FacebookEventSubscribe>() },
			{ FacebookEventId.FRIENDS_UPDATED, new List<FacebookEventSubscribe>() },
			{ FacebookEventId.AVATAR_UPDATED, new List<FacebookEventSubscribe>() }
		};
		initializeAttemts = 25;
		isInitializationProcess = false;
		// The coroutine runs on this separate object, kept across scene loads and hidden in the
		// hierarchy.
		Handler = new GameObject().AddComponent<RequestHandler>();
		Handler.name = "FacebookRequestHandler";
		Handler.gameObject.hideFlags = HideFlags.HideInHierarchy;
		DontDestroyOnLoad(Handler);
		Handler.StartCoroutine(UpdateState());
		Initialize(true);
		return this;
	}

	private void Initialize(bool first = false) {
		// The first call skips the time window. Retries from UpdateState stop once 10 real seconds
		// have passed since the last attempt started, while an attempt is still waiting for
		// InitComplete, or when no attempts remain.
		if (initializeAttemts < 1 || isInitializationProcess || (!first && Time.realtimeSinceStartup - initializeTime > 10)) {
			return;
		}
		Debug.Log ("FacebookAdapter.Initialize() after return condition");
		initializeAttemts--;
		isInitializationProcess = true;
		initializeTime = Time.realtimeSinceStartup;
		if (!FB.IsInitialized) {
			// While the SDK hides the game, time is paused (timeScale 0), and it is restored to 1
			// when the game shows again.
			HideUnityDelegate unityDelegate = isGameShown => Time.timeScale = isGameShown ? 1 : 0;
			FB.Init (InitComplete, unityDelegate);
		} else {
			FB.ActivateApp ();
		}
	}

	/// <summary>
	/// If the SDK already holds a session, its token and permissions are copied into State, and
	/// avatar and friends requests are queued. Otherwise, a persisted IsLoginSuccess from an
	/// earlier run queues a PLAYER_LOGIN to sign in again.
	/// </summary>
	void InitComplete () {
		isInitializationProcess = false;
		FB.ActivateApp ();
		if (FB.IsLoggedIn) {
			State.IsLoginRequest = true;
			State.IsLoggedCurrent = true;
			State.IsLoginSuccess = true;
			State.accessPlayerToken = AccessToken.CurrentAccessToken;
			State.player.id = State.accessPlayerToken.UserId;
			State.player.permissions = State.accessPlayerToken.Permissions.ToList ();
			Request (FacebookRequestId.PLAYER_AVATAR);
			Request (FacebookRequestId.FRIENDS);
		} else {
			if (State.IsLoginSuccess) {
				Request (FacebookRequestId.PLAYER_LOGIN);
			}
		}
	}

	/// <summary>
	/// Each tick waits 0.25 s of real time. A request that RequestInit finishes synchronously is
	/// reported and cleared in the same tick, while one waiting on the SDK stays in PROCESS across
	/// ticks.
	/// </summary>
	private IEnumerator UpdateState () {
		while (true) {
			yield return new WaitForSecondsRealtime (0.25f);
			if (!FB.IsInitialized) {
				Initialize ();
				continue;
			}

			if (RequestCurrent == null) {
				// This fires on every idle tick for as long as the mismatch lasts.
				if (!IsLoggedActual && State.IsLoggedCurrent) {
					OnFacebookEvent (FacebookEventId.PLAYER_LOGIN_STATE_UPDATED);
				}
				// A null entry leaves RequestCurrent null, so the loop drops it and tries the next
				// one.
				while (RequestCurrent == null && Requests.Count > 0) {
					RequestCurrent = Requests [0];
					Requests.RemoveAt (0);
				}
			}
			if (RequestCurrent != null) {

				if (RequestCurrent.state == FacebookRequestState.INIT) {
					RequestInit (RequestCurrent);
				}
				// RequestInit leaves FRIENDS_AVATAR in PROCESS only when some keys had no cached
				// sprite. Each remaining key not yet in images is fetched by appending it to the
				// Graph host. A failed download is skipped, yet the request still ends as
				// DONE_SUCCESS.
				if (RequestCurrent.state == FacebookRequestState.PROCESS && RequestCurrent.id == FacebookRequestId.FRIENDS_AVATAR) {
					// Works on a copy so that request.parameters keeps every key for RequestDone
					// to report.
					List<object> urls = new List<object> (RequestCurrent.parameters);
					while (urls.Count > 0) {
						string url = (string) urls[0];
						urls.RemoveAt(0);
						if (!string.IsNullOrEmpty(url) && !State.images.ContainsKey(url)) {
							var www = new WWW("http://graph.facebook.com" + url );

							yield return www;
							if (string.IsNullOrEmpty(www.error)) {
								OnPictureLoaded(url, www.texture);
							}
							// We don't need more than a portion per frame for now
							yield return null;
						}
					}
					RequestCurrent.state = FacebookRequestState.DONE_SUCCESS;
				}

				if (RequestCurrent.state == FacebookRequestState.DONE_SUCCESS || RequestCurrent.state == FacebookRequestState.DONE_FAIL || RequestCurrent.state == FacebookRequestState.CANCELED) {
					RequestDone(RequestCurrent);
				}
				// RequestDone has already set FINISH, so this frees the slot for the next queued
				// request.
				if (RequestCurrent.state == FacebookRequestState.FINISH || RequestCurrent.state == FacebookRequestState.CANCELED) {
					RequestCurrent = null;
				}
			}
		}
	}

	/// <summary>
	/// The sprite covers the whole texture with its pivot at the bottom-left corner. It is cached
	/// under the given key, and AVATAR_UPDATED carries both the key and the sprite.
	/// </summary>
	private void OnPictureLoaded(string url, Texture2D texture) {
		if (texture != null) {
			Sprite sprite = Sprite.Create(texture, new Rect (0, 0, texture.width, texture.height), new Vector2 (0, 0));
			State.images.Add (url, sprite);
			OnFacebookEvent (FacebookEventId.AVATAR_UPDATED, new Dictionary<string, object>() {{"URL", url},{"IMAGE", sprite}});
		}
	}

	private void RequestInit(FacebookRequest request) {
		// PROCESS is set first. Each branch then either ends the request synchronously or leaves
		// it in PROCESS for an SDK callback or the download loop.
		request.state = FacebookRequestState.PROCESS;
		switch (request.id) {
		case FacebookRequestId.FRIENDS_AVATAR:
			if (IsLoggedActual) {
				Sprite sprites = null;
				// Walks backwards so that RemoveAt does not shift the entries still to be visited.
				// For example, with [a,b,c] and only b cached, b fires AVATAR_UPDATED and is
				// removed, and [a,c] stays in PROCESS for download.
				for (int i = request.parameters.Count -1; i >= 0; i--) {
					string userId = request.parameters[i].ToString();
					State.images.TryGetValue(userId, out sprites);
					if (sprites != null) {
						request.parameters.RemoveAt (i);
						OnFacebookEvent(FacebookEventId.AVATAR_UPDATED,
							new Dictionary<string, object>() {{"URL", userId},{"IMAGE",sprites}});
					}
				}
				if (request.parameters.Count == 0) {
					request.state = FacebookRequestState.DONE_SUCCESS;
				}
			} else {
				request.state = FacebookRequestState.DONE_FAIL;
			}
			break;

		case FacebookRequestId.PLAYER_LOGIN:
			if (!IsLoggedActual) {
				State.IsLoginRequest = true;
				// Logs out first so the login always starts from an empty session, and marks
				// IsLoginRequest as persisted.
				var permissions = new List<string>() { "public_profile", "email", "user_friends" };
				FB.LogOut ();
				FB.LogInWithReadPermissions (permissions, OnPlayerLogin);
			} else {
				State.IsLoginSuccess = true;
				State.IsLoggedCurrent = true;
				request.state = FacebookRequestState.DONE_SUCCESS;
			}
			break;

		case FacebookRequestId.PLAYER_LOGOUT:

			// RequestDone later clears the queue and the player, friend and image data.
			if (State.IsLoggedCurrent) {
				FB.LogOut ();
				State.IsLoginRequest = false;
				State.IsLoggedCurrent = false;
				State.IsLoginSuccess = false;
				RequestCurrent.state = FacebookRequestState.DONE_SUCCESS;
			} else {
				request.state = FacebookRequestState.DONE_FAIL;
			}
			break;

		case FacebookRequestId.PLAYER_AVATAR:
			// With the player id "42", this builds "/42/picture?g&width=128&height=128".
			// OnPlayerAvatarUpdated caches the result under that same string.
			if (!State.player.wasAvatarLoaded) {
				string avatarUrl = GetPictureURL (State.player.id, 128, 128, null);
				State.player.avatarUrl = avatarUrl;
				FB.API (avatarUrl, HttpMethod.GET, OnPlayerAvatarUpdated);
			} else {
				request.state = FacebookRequestState.DONE_SUCCESS;
			}
			break;

		case FacebookRequestId.FRIENDS:
			if (IsLoggedActual) {
				// Asks for up to 100 friends, each with name and picture.
				FB.API ("/me?fields=id,name,friends.limit(100).fields(name,picture)", HttpMethod.GET, OnFriendsUpdated);
			} else {
				request.state = FacebookRequestState.DONE_FAIL;
			}
			break;
		default:
			request.state = FacebookRequestState.DONE_FAIL;
			break;
		}
	}

	private void RequestDone(FacebookRequest request) {
		Dictionary<string, object> results = new Dictionary<string, object>();
		// Every broadcast carries REQUEST_RESULT, which is true only for DONE_SUCCESS.
		results.Add ("REQUEST_RESULT", request.state == FacebookRequestState.DONE_SUCCESS);
		if (request.id == FacebookRequestId.PLAYER_LOGIN) {
		} else if (request.id == FacebookRequestId.PLAYER_LOGOUT) {
			// Logout also drops every pending request.
			Requests = new List<FacebookRequest>();
			State.player = new FacebookPlayerInfo();
			State.images = new Dictionary<string, Sprite>();
			State.friends = new Dictionary<string, FacebookPlayerInfo>();
		} else if (request.id == FacebookRequestId.FRIENDS_AVATAR) {
			Sprite sprite = null;
			// Keys with no cached sprite are given the Avatar of a new FacebookPlayerInfo, which
			// the shown class never sets, so it is null.
			Sprite spriteDefault = new FacebookPlayerInfo().Avatar;
			foreach (string url in request.parameters) {
				State.images.TryGetValue(url, out sprite);
				if (sprite == null) {
					sprite = spriteDefault;
				}
				if (!results.ContainsKey(url)) {
					results.Add(url, sprite);
				}
			}
		}
		OnFacebookEvents (request.id.Events (), results);
		request.state = FacebookRequestState.FINISH;
	}

	public void Request(FacebookRequestId id, List<object> parameters = null) {
		Request (new FacebookRequest() {id = id, parameters = parameters});
	}

	/// <summary>
	/// If a login is already waiting on the SDK, a new login request rewinds that one to INIT so
	/// RequestInit runs it again next tick. The new one goes to the front of the queue, so it runs
	/// right after.
	/// </summary>
	public void Request(params FacebookRequest[] requests) {
		foreach (FacebookRequest request in requests) {
			if (request.id == FacebookRequestId.PLAYER_LOGIN 
				&& RequestCurrent != null
				&& RequestCurrent.id == FacebookRequestId.PLAYER_LOGIN
				&& RequestCurrent.state == FacebookRequestState.PROCESS) {
				RequestCurrent.state = FacebookRequestState.INIT;
				Requests.Insert(0, request);
			} else {
				Requests.Add(request);
			}
		}
	}

	/// <summary>
	/// Expects a shape like {"friends":{"data":[{"id","name","picture":{"data":{"url"}}}]}}.
	/// Entries that are not objects are skipped, and each friend is upserted into State.friends.
	/// The state is set to DONE_SUCCESS before parsing.
	/// </summary>
	private void OnFriendsUpdated(IGraphResult result) {
		if (result.Cancelled) {
			RequestCurrent.state = FacebookRequestState.CANCELED;
		} else if (string.IsNullOrEmpty(result.Error)) {
			RequestCurrent.state = FacebookRequestState.DONE_SUCCESS;
			Dictionary<string, object> data = Json.Deserialize(result.RawResult) as Dictionary<string, object>;
			object scoresh;
			if (data != null && data.TryGetValue("friends", out scoresh)) {
				var friendsData = ((List<object>)((Dictionary<string, object>)scoresh)["data"]);
				foreach (var obj in friendsData) {
					var friendData = obj as Dictionary<string, object>;
					if (friendData == null) continue;
					var pictureData = friendData["picture"] as Dictionary<string, object>;
					string name = friendData["name"].ToString ();
					string userId = friendData["id"].ToString ();
					string avatarUrl = ((Dictionary<string, object>)pictureData ["data"]) ["url"].ToString ();
					State.UserUpdate (userId, name, avatarUrl);
				}
			}

		} else {
			RequestCurrent.state = FacebookRequestState.DONE_FAIL;
		}
	}
		
	private void OnPlayerLogin(ILoginResult result) {
		State.accessPlayerToken = result.AccessToken;
		// IsLoginSuccess is cleared first and set only on success. IsLoggedCurrent then copies it,
		// so a cancel or error leaves the player shown as logged out.
		State.IsLoginSuccess = false;
		if (result.Cancelled) {
			RequestCurrent.state = FacebookRequestState.CANCELED;
		} else if (string.IsNullOrEmpty(result.Error)) {
			RequestCurrent.state = FacebookRequestState.DONE_SUCCESS;
			State.player.id = result.AccessToken.UserId;
			State.player.permissions = result.AccessToken.Permissions.ToList();
			State.IsLoginSuccess = true;
			// Queues the avatar request only if no avatar is loaded yet, but always queues a
			// friends request.
			if (!State.player.wasAvatarLoaded) {
				Request (FacebookRequestId.PLAYER_AVATAR);
			}
			Request (FacebookRequestId.FRIENDS);
		} else {
			RequestCurrent.state = FacebookRequestState.DONE_FAIL;
		}
		State.IsLoggedCurrent = State.IsLoginSuccess;
	}

	private void OnPlayerLogout() {
	}

	/// <summary>
	/// Success requires that OnPictureLoaded actually cached a sprite, so a null texture ends as
	/// DONE_FAIL.
	/// </summary>
	private void OnPlayerAvatarUpdated(IGraphResult result) {
		if (result.Cancelled) {
			RequestCurrent.state = FacebookRequestState.CANCELED;
		} else if (string.IsNullOrEmpty (result.Error)) {
			OnPictureLoaded (State.player.avatarUrl, result.Texture);
			Sprite avatar;
			if (State.images.TryGetValue (State.player.avatarUrl, out avatar)) {
				State.player.Avatar = avatar;
				RequestCurrent.state = FacebookRequestState.DONE_SUCCESS;
			} else {
				RequestCurrent.state = FacebookRequestState.DONE_FAIL;
			}
		} else {
			RequestCurrent.state = FacebookRequestState.DONE_FAIL;
		}
	}

	private void OnFacebookEvent(FacebookEventId eventId, Dictionary<string, object> args = null) {
		Subscriptions[eventId].ForEach (subscribe => {
			OnSubscribedEvent (subscribe, args);
		});
	}

	private void OnFacebookEvents(List<FacebookEventId> eventsId, Dictionary<string, object> args = null) {
		foreach (var eventId in eventsId) {
			OnFacebookEvent(eventId, args);
		}
	}

	public void Subscribe(params FacebookEventSubscribe[] subscribes) {
		foreach (var subscribe in subscribes) {
			Subscribe(subscribe);
		}
	}

	/// <summary>
	/// A second subscription from the same non-null requester for the same id is not stored, while
	/// entries with a null requester are always added. Login state and player avatar are then
	/// replayed at once to an active subscriber. The action must match the id: Action&lt;bool&gt;,
	/// Action&lt;Sprite&gt;, Action&lt;string,Sprite&gt; or Action.
	/// </summary>
	public void Subscribe(FacebookEventSubscribe subscribe) {
		bool needAdd = Subscriptions [subscribe.id].ToList().Find (sub => sub.requester != null && sub.requester == subscribe.requester) == null;

		if (needAdd) {
			Subscriptions [subscribe.id].Add (subscribe);
		}

		if (subscribe.action == null || subscribe.requester == null || !subscribe.requester.gameObject.activeInHierarchy) return;
		switch (subscribe.id) {
		case FacebookEventId.PLAYER_LOGIN_STATE_UPDATED:
			((System.Action<bool>)subscribe.action).Invoke(State.IsLoggedCurrent);
			break;
		case FacebookEventId.PLAYER_AVATAR_UPDATED:
			((System.Action<Sprite>)subscribe.action).Invoke(State.player.Avatar);
			break;
		}
	}

	private void OnSubscribedEvent(FacebookEventSubscribe subscribe, Dictionary<string, object> results) {
		// Subscribers whose object is inactive in the hierarchy stay registered but receive
		// nothing.
		if (subscribe.action == null || subscribe.requester == null || !subscribe.requester.gameObject.activeInHierarchy) return;

		switch (subscribe.id) {
		case FacebookEventId.AVATAR_UPDATED:
			// The batch results from RequestDone carry no URL key, so this case fires only for
			// events about a single image.
			if (results != null && results.ContainsKey("URL")) {
				((System.Action<string, Sprite>)subscribe.action).Invoke(results["URL"].ToString(), (Sprite)results["IMAGE"]);
			}
			break;
		case FacebookEventId.FRIENDS_UPDATED:
			((System.Action)subscribe.action).Invoke();
			break;
		case FacebookEventId.PLAYER_LOGIN_STATE_UPDATED:
			((System.Action<bool>)subscribe.action).Invoke(State.IsLoggedCurrent);
			break;
		case FacebookEventId.PLAYER_AVATAR_UPDATED:
			((System.Action<Sprite>)subscribe.action).Invoke(State.player.Avatar);
			break;
		}
	}

	/// <summary>
	/// For example, ("42", null, null, null) gives "/42/picture", and a width of 50 gives
	/// "/42/picture?g&amp;width=50".
	/// </summary>
	private string GetPictureURL(string id, int? width = null, int? height = null, string type = null) {
		string url = string.Format ("/{0}/picture", id);
		string parameters = width != null ? "&width=" + width.ToString () : string.Empty;
		parameters += height != null ? "&height=" + height.ToString () : string.Empty;
		parameters += type != null ? "&type=" + type : string.Empty;
		if (parameters != string.Empty) url += "?g" + parameters;
		return url;
	}

	private class RequestHandler : MonoBehaviour {}
}

#region FacebookAdapter classes
/// <summary>
/// The action is stored as object and cast to a delegate type chosen by id when the event fires.
/// </summary>
[Serializable]
public class FacebookEventSubscribe {
	public MonoBehaviour requester;
	public object action;
	public FacebookEventId id;

	public override string ToString() {
		return id + ":" + requester.name + ":" + action;
	}
}

[Serializable]
public class FacebookPlayerInfo {
	public string id;
	public string name;
	public int score;
	public int level;

	private Sprite avatar;
	public string avatarUrl;

	public bool wasAvatarLoaded;

	public List<string> permissions;

	/// <summary>
	/// Only the first assignment sticks, even a null one. Later sets are ignored until the whole
	/// player object is replaced, as logout does.
	/// </summary>
	public Sprite Avatar  {
		get { 
			return avatar;
		}
		set {
			if (!wasAvatarLoaded) {
				avatar = value;
				wasAvatarLoaded =true;
			}
		}
	}

	public bool IsPermission(string permission) {
		// Uses an exact, case-sensitive match, and returns false for a null or empty list.
		return permissions != null && permissions.Count > 0 && permissions.Find(p => p == permission) != null;
	}

	public override string ToString() {
		return string.Format ("id {0} name {1} avatarUrl {2}", id, name, avatarUrl);
	}

	private static Sprite avatarDefault;
}

[Serializable]
public class FacebookRequest {

	public FacebookRequestId id;

	public FacebookRequestState state;

	/// <summary>
	/// FRIENDS_AVATAR needs a non-null list of string keys, while other ids ignore it.
	/// </summary>
	public List<object> parameters;

	public override string ToString() {
		return string.Format ("Id {0} State {1}", id, state);
	}
}

public static class FacebookRequestEx {
	/// <summary>
	/// RequestDone broadcasts these events. Ids not listed map to an empty list, so nothing is
	/// broadcast for them.
	/// </summary>
	public static 	List<FacebookEventId> Events(this FacebookRequestId requestId) {
		List<FacebookEventId> events = new List<FacebookEventId> ();
		switch (requestId) {
		case FacebookRequestId.FRIENDS_AVATAR:
			events.Add (FacebookEventId.AVATAR_UPDATED);
			break;

		case FacebookRequestId.FRIENDS:
			events.Add (FacebookEventId.FRIENDS_UPDATED);
			break;

		case FacebookRequestId.PLAYER_LOGOUT:
			events.Add(FacebookEventId.PLAYER_LOGIN_STATE_UPDATED);
			events.Add(FacebookEventId.PLAYER_AVATAR_UPDATED);
			events.Add(FacebookEventId.FRIENDS_UPDATED);
			break;

		case FacebookRequestId.PLAYER_LOGIN:
			events.Add(FacebookEventId.PLAYER_LOGIN_STATE_UPDATED);
			break;

		case FacebookRequestId.PLAYER_AVATAR:
			events.Add(FacebookEventId.PLAYER_AVATAR_UPDATED);
			break;
		}
			return events;
	}
}

public class FacebookState {
	public AccessToken accessPlayerToken;

	public FacebookPlayerInfo player;

	public Dictionary<string, FacebookPlayerInfo> friends;

	public Dictionary<string, Sprite> images;

	/// <summary>
	/// Kept in memory only, unlike the two flags below, which persist as bool.ToString text and
	/// default to "False".
	/// </summary>
	public bool IsLoggedCurrent;

	public bool IsLoginRequest
	{
		get { return PlayerPrefs.GetString ("TT&()~Ys", false.ToString ()) == true.ToString (); }
		set { PlayerPrefs.SetString ("TT&()~Ys", value.ToString ()); }
	}

	public bool IsLoginSuccess
	{
		get { return PlayerPrefs.GetString ("TT&632~Ys", false.ToString ()) == true.ToString (); }
		set { PlayerPrefs.SetString ("TT&632~Ys", value.ToString ()); }
	}

	/// <summary>
	/// Upserts the friend's id, name and picture URL, leaving the score and level of an existing
	/// entry unchanged.
	/// </summary>
	public void UserUpdate(string userId, string name, string avatarUrl)
	{
		if (!friends.ContainsKey (userId))
		{
			friends.Add (userId, new FacebookPlayerInfo()
				{
					id = userId,
					name = name,
					avatarUrl = avatarUrl
				}
			);
		}
		else
		{
			friends [userId].id = userId;
			friends [userId].name = name;
			friends [userId].avatarUrl = avatarUrl;
		}
	}

	public List<string> FriendIds { 
		get {
			// Keeps friends with a score above -1 that are not the player, then appends the player
			// id. For example, friends a (score 0) and b (score -1) with player p give [a, p].
			List<string> listU = friends.ToList ().FindAll (user => user.Value.score > -1 && user.Value.id != player.id).Select (user => user.Value.id).ToList();
			listU.Add (player.id);
			return listU;
		}
	}
}
#endregion FacebookAdapter classes
