/*
 * Tracks which social networks the player's account is bound to, and binds Facebook to the account
 * when a Facebook login is seen. UpdateState reads the "get_social_info" response that Loader
 * already holds, only once, and sets IsBindFacebook from it. It then subscribes FacebookBind and
 * FacebookPlayerAvatarUpdate to the Facebook adapter's login-state and avatar events. Binding and
 * avatar upload go through GameService. LogOut signs out of Google Play Games and Facebook, and
 * Reset clears the cached state so the next UpdateState reads it again.
 */
using System;
using System.Collections.Generic;
using Facebook.Unity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class SocialServices : SingletonMonoBehaviour<SocialServices>
{
    /// <summary>
    /// Raised when Facebook is found already bound or has just been bound. It starts as an empty
    /// delegate, so it can be invoked without a null check. Reset drops every subscriber by
    /// assigning a fresh empty delegate.
    /// </summary>
    public event Action onBindFacebook = delegate { };

	public bool IsBindFacebook { get; private set; }

    public static void LogOut()
    {
        if (SingletonMonoBehaviour<SocialServices>.DoesInstanceExist())
        {
            GooglePlayGames.PlayGamesPlatform.Instance.SignOut();
            SingletonMonoBehaviour<FacebookAdapter>.Instance.Request(FacebookRequestId.LOG_OUT, null);
            Reset();
        }
    }

    /// <summary>
    /// Does nothing when no instance exists. Clearing wasGetSocialInfo makes the next UpdateState
    /// read the social info again.
    /// </summary>
    public static void Reset()
    {
        if (SingletonMonoBehaviour<SocialServices>.DoesInstanceExist())
        {
            SingletonMonoBehaviour<SocialServices>.Instance.IsBindFacebook = false;
            SingletonMonoBehaviour<SocialServices>.Instance.socials = new List<SocialInfo>();
			SingletonMonoBehaviour<SocialServices>.Instance.wasGetSocialInfo = false;
			SingletonMonoBehaviour<SocialServices>.Instance.wasPlayerAvatarUpdate = false;
            SingletonMonoBehaviour<SocialServices>.Instance.onBindFacebook = delegate { };
        }
    }

	/// <summary>
	/// Guards the one-time read in UpdateState. FacebookBind also requires it, so no bind is
	/// attempted before the bound list is known.
	/// </summary>
	private bool wasGetSocialInfo = false;
	/// <summary>
	/// Set only after an avatar URL upload succeeds. While it is false, each UpdateState subscribes
	/// to avatar updates again.
	/// </summary>
	private bool wasPlayerAvatarUpdate = false;
    private List<SocialInfo> socials = new List<SocialInfo>();

	void OnEnable()
	{
	}
	
	void OnDisable()
	{
	}

	public void UpdateState()
	{
		if(!this.wasGetSocialInfo)
		{
			Loader.JsonResponse socialInfosResponse = SingletonMonoBehaviour<Loader>.Instance.GetJsonResponse("get_social_info");
			JObject jSocialInfosSuccess = socialInfosResponse.jSuccess;
			this.wasGetSocialInfo = true;
			
			this.socials = jSocialInfosSuccess["social_info"].ToObject<List<SocialInfo>>();
			// True only when the list has an entry whose networkType is "facebook". A null list
			// counts as not bound.
			IsBindFacebook = this.socials != null && this.socials.Find(info => info.networkType == "facebook") != null;
			if(!IsBindFacebook)
			{
				// Tries to bind at once with the current login state, so a player who is already
				// logged in to Facebook does not have to wait for a login event.
				FacebookBind(SingletonMonoBehaviour<FacebookAdapter>.Instance.State.IsLoggedCurrent);
			}
			else
			{
				onBindFacebook();
			}
		}
		
		// This subscription is repeated on every UpdateState call for as long as Facebook stays
		// unbound.
		if(!IsBindFacebook)
		{
			SingletonMonoBehaviour<FacebookAdapter>.Instance.Subscribe(
				new FacebookEventSubscribe()
				{
					action = new Action<bool>(FacebookBind), 
					requester = this, 
					id = FacebookEventId.PLAYER_LOGIN_STATE_UPDATED
				});
		}
		
		if(!wasPlayerAvatarUpdate)
		{
			SingletonMonoBehaviour<FacebookAdapter>.Instance.Subscribe(
				new FacebookEventSubscribe()
				{
					action = new Action<Sprite>(FacebookPlayerAvatarUpdate), 
					requester = this, 
					id = FacebookEventId.PLAYER_AVATAR_UPDATED
				});
		}
	}

	public void FacebookBind(bool login)
	{
		// Every condition must hold. During a battle nothing is sent, and the bind waits for a
		// later login event or UpdateState.
		if(login && !IsBindFacebook && wasGetSocialInfo && !Player.InBattle)
		{
			string userId = SingletonMonoBehaviour<FacebookAdapter>.Instance.State.player.id;
			if(!string.IsNullOrEmpty(userId))
			{
				GameService.Instance.Player_BindSocialNetwork("facebook", userId,
					(HttpRequest httpReq, JObject success) => 
				{
					Debug.LogWarning("[SOCIAL SERVICES] Player_BindFacebook: SUCCESS");
					IsBindFacebook = true;
					onBindFacebook();
					// Updates the cached list locally so it matches the server without reading the
					// social info again.
					this.socials.Add(new SocialInfo() { networkType = "facebook", networkId = userId });
				},
					(HttpRequest httpReq, JObject error) => 
				{
					Debug.LogError("[SOCIAL SERVICES] Player_UpdateInfo: " + error.ToString());
					return false;
				});
			}
		}
	}

	/// <summary>
	/// Uploads the avatar URL held in the adapter's player state. Nothing is sent while the URL is
	/// empty or the player is in battle.
	/// </summary>
	public void FacebookPlayerAvatarUpdate(Sprite sprite)
	{
		string url = SingletonMonoBehaviour<FacebookAdapter>.Instance.State.player.avatarUrl;
		if(!string.IsNullOrEmpty(url) && !Player.InBattle)
		{
			GameService.Instance.Player_UpdateInfo(url, (HttpRequest httpReq, JObject success) =>
				{
					Debug.Log("[SOCIAL SERVICES] FacebookPlayerAvatarUpdate: SUCCESS");
					this.wasPlayerAvatarUpdate = true;
				},
				(HttpRequest httpReq, JObject error) => 
				{
					Debug.LogError("[SOCIAL SERVICES] Player_UpdateInfo: " + error.ToString());
					return false;
				});
		}
	}

	/// <summary>
	/// JSON shape of one entry in the server's "social_info" array, mapped through the snake_case
	/// property names.
	/// </summary>
	public class SocialInfo
    {
		[JsonProperty("network_type")]
		public string networkType;

		[JsonProperty("network_id")]
		public string networkId;
    }
}
