/*
 * Lets the player enter a nickname, filters it to allowed characters and sends it, with the cached
 * face and gender, to the server either free or for a price. Init reads the length limits from
 * GameSettings, prefills the field from the cache and shows the free or paid button, and Update
 * lifts the panel above the on-screen keyboard. Play chooses between the tutorial path, a
 * confirmation window and the top-up screens; every confirmed path ends in Personalize, which
 * validates, saves to the cache and sends the request. OnSuccessfulResponse copies the result into
 * player state and closes every window, while OnBack returns to the avatar window.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Xml;
using Newtonsoft.Json.Linq;

public class QuickRegistrationWindow : Window
{
	#region FIELDS
	[NonSerialized]
	public GameObject messageTarget;

	public InputField nickname;

	/// <summary>
	/// Panel moved by Update; its sizeDelta is used as its size.
	/// </summary>
	public RectTransform window;
	public TouchButton nextButton;

	/// <summary>
	/// Found once in Init and used by Update to turn keyboard pixels into reference-resolution
	/// units, so Init must run before the keyboard appears.
	/// </summary>
	private CanvasScaler cs;

	public GameObject closeButton;

	public GameObject freeButton;
	public GameObject payButton;

	public PriceFormatter price;

	private int ij;
	private int ji;

	/// <summary>
	/// Loaded from GameSettings in Init; the maximum becomes the field's character limit, and
	/// Personalize checks the minimum.
	/// </summary>
	private int minNicknameLength;
	private int maxNicknameLength;
	#endregion

	#region METHODS
	public override void OnOpen()
	{
		base.OnOpen ();
		SingletonMonoBehaviour<Audio.AudioService>.Instance.Play ("show_popup");
	}

	public void Init()
	{
		// While the tutorial is active and exactly four tutorial missions are finished, the close
		// button is hidden; Play and Personalize test the same condition.
		if (SingletonMonoBehaviour<Balance>.Instance.IsTutorialActive && SingletonMonoBehaviour<Player>.Instance.state.selfInfo.finishedTutorMissions.Count == 4)
		{
			closeButton.SetActive(false);
		}
		else
		{
			closeButton.SetActive(true);
		}

		if(cs == null)
		{
			cs = GameObject.FindObjectOfType<CanvasScaler>();
		}

		string path = "row[@key=\"min_nickname_length\"]";
		XmlNode node = SingletonMonoBehaviour<Balance>.Instance.Docs["GameSettings"].SelectSingleNode(path);
		minNicknameLength = node.GetInt("value");

		path = "row[@key=\"max_nickname_length\"]";
		node = SingletonMonoBehaviour<Balance>.Instance.Docs["GameSettings"].SelectSingleNode(path);
		maxNicknameLength = node.GetInt("value");

		nickname.characterLimit = maxNicknameLength;
		nickname.text = SingletonMonoBehaviour<Cache>.Instance.state.personData.nick;
		nextButton.Interactable = true;
		// Gives keyboard focus to the nickname field.
		EventSystem.current.SetSelectedGameObject(nickname.gameObject);

		// If a free personalization is left, the free button shows; otherwise the price from
		// Balance is styled by whether the player holds at least that much of its currency.
		if (SingletonMonoBehaviour<Player>.Instance.state.selfInfo.freePersonalizations > 0)
		{
			freeButton.SetActive(true);
			payButton.SetActive(false);
		}
		else
		{
			freeButton.SetActive(false);
			payButton.SetActive(true);

			Player.Money money = SingletonMonoBehaviour<Balance>.Instance.GetPersonalizationCost();

			price.currencyIcon.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite("Currency_" + money.currencyId);
			price.priceText.text = money.value.ToString();

			price.Format(SingletonMonoBehaviour<Player>.Instance.state.moneys.Find(m => m.currencyId == money.currencyId).value >= money.value);
		}
	}

	private int KeyboardHeight()
	{
		// Calls the Android Java API through JNI: the keyboard height is the screen height minus
		// the visible display frame's height; for example, 1920 - 1120 gives 800 pixels.
		using (AndroidJavaClass unityClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
		{
			AndroidJavaObject view = unityClass.GetStatic<AndroidJavaObject>("currentActivity").Get<AndroidJavaObject>("mUnityPlayer").Call<AndroidJavaObject>("getView");
			using (AndroidJavaObject rect = new AndroidJavaObject("android.graphics.Rect"))
			{
				view.Call("getWindowVisibleDisplayFrame", rect);
				return Screen.height - rect.Call<int>("height");
			}
		}
	}

	private void Update()
	{
		if (TouchScreenKeyboard.visible == true)
		{
			Vector2 windowSize = GetComponent<RectTransform>().rect.size;

			Vector2 windowPos = window.sizeDelta;

			// Hides the text line shown above the touch keyboard.
			TouchScreenKeyboard.hideInput = true;

			// Converts pixels to reference units, scaled by 1.25; for example, 800 px on a 1920 px
			// screen with a 1080 reference height gives 562.5, and a 600-high panel in a 1080-high
			// root gives 562.5 + 300 - 540 = 322.5 upward.
			float keyboardSize = 1.25f * KeyboardHeight() / Screen.height * cs.referenceResolution.y;
			float yPos = keyboardSize + windowPos.y / 2 - windowSize.y / 2;

			// Negative offsets clamp to 0, so the panel never sits below its centred position.
			if(yPos > 0)
			{
				window.anchoredPosition = new Vector2(0, yPos);
			}
			else
			{
				window.anchoredPosition = new Vector2(0, 0);
			}
		}
		else
		{
			window.anchoredPosition = new Vector2(0, 0);
		}
	}

	public void OnBack()
	{
		// The typed nickname is saved to the cache so the next Init can prefill it.
		SingletonMonoBehaviour<Cache>.Instance.state.personData.nick = nickname.text;
		SingletonMonoBehaviour<Cache>.Instance.Save();

		QuickRegistrationAvatarWindow window = SingletonMonoBehaviour<WindowManager>.Instance.Open<QuickRegistrationAvatarWindow>();

		window.Init();

		Close();
	}

	public void Play()
	{
		// With a free personalization left, the tutorial state personalizes at once and any other
		// state asks for confirmation first; otherwise the cost is checked against the balance in
		// its currency.
		if(SingletonMonoBehaviour<Player>.Instance.state.selfInfo.freePersonalizations > 0)
		{
			if (SingletonMonoBehaviour<Balance>.Instance.IsTutorialActive && SingletonMonoBehaviour<Player>.Instance.state.selfInfo.finishedTutorMissions.Count == 4)
			{
				Personalize();
			}
			else
			{
				ChangeQuestWindow window = SingletonMonoBehaviour<WindowManager>.Instance.Open<ChangeQuestWindow>();
				window.Init(0, "change_avatar", "realy_want_change_avatar", "yes", "cancel");
				window.onButtonClick = Personalize;
			}
		}
		else
		{
			Player.Money cost = SingletonMonoBehaviour<Balance>.Instance.GetPersonalizationCost();

			if(SingletonMonoBehaviour<Player>.Instance.state.moneys.Find(m => m.currencyId == cost.currencyId).value >= cost.value)
			{
				ChangeQuestWindow window = SingletonMonoBehaviour<WindowManager>.Instance.Open<ChangeQuestWindow>();
				window.Init(SingletonMonoBehaviour<Balance>.Instance.GetPersonalizationCost().value, "change_avatar", "realy_want_change_avatar_money", "yes", "cancel");
				window.onButtonClick = Personalize;
			}
			else
			{
				// When the player can't afford it, the gem or gold top-up is chosen by the cost's
				// currency, then all windows close.
				if(cost.currencyId == (int)CurrencyId.Gems)
				{
					SingletonMonoBehaviour<MetaGameUI>.Instance.AddGems();
				}
				else
				{
					SingletonMonoBehaviour<MetaGameUI>.Instance.AddGold();
				}

				SingletonMonoBehaviour<WindowManager>.Instance.CloseAll();
			}
		}
	}

	private void Personalize()
	{
		string nickToSend = nickname.text;
		// Removes every run of characters other than digits, Latin or Cyrillic letters and
		// underscore; for example, "Neo 77!" becomes "Neo77", and the length check runs on the
		// filtered text.
		Regex nicknameRegex = new Regex("[^0-9a-zA-Zа-яА-Я_]+");
		
		nickname.text = nicknameRegex.Replace(nickToSend, string.Empty);

		if(nickname.text.Length < minNicknameLength)
		{
			// If the nickname is too short, only a system message appears and no request is sent.
			string text = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("ServerMessages_error_47", Localizator.language);
			MessagePool.Instance.GetMessage("System", text);
		}
		else
		{
			if(SingletonMonoBehaviour<Balance>.Instance.IsTutorialActive && SingletonMonoBehaviour<Player>.Instance.state.selfInfo.finishedTutorMissions.Count == 4)
			{
				SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.TutorialStepComplete, new Dictionary<string, object>()
				{
					{ "MainStepId", 12 }
				});
			}

			// Stays disabled after the request is sent; Init re-enables it.
			nextButton.Interactable = false;

			SingletonMonoBehaviour<Cache>.Instance.state.personData.nick = nickname.text;
			SingletonMonoBehaviour<Cache>.Instance.Save();

			SingletonMonoBehaviour<MapPage>.Instance.nicknameText.GetComponent<Localizator>().key = string.Empty;
			SingletonMonoBehaviour<MapPage>.Instance.nicknameText.text = nickname.text;

			// A face outside 1..MAX_FACE_COUNT falls back to 1 and an Unknown gender to Male, so
			// the request never carries face 0 or Unknown gender.
			if(SingletonMonoBehaviour<Cache>.Instance.state.personData.face <= 0 || SingletonMonoBehaviour<Cache>.Instance.state.personData.face > QuickRegistrationAvatarWindow.MAX_FACE_COUNT)
			{
				SingletonMonoBehaviour<Cache>.Instance.state.personData.face = 1;
				SingletonMonoBehaviour<Cache>.Instance.Save();
			}

			if (SingletonMonoBehaviour<Cache>.Instance.state.personData.gender == Gender.Unknown)
			{
				SingletonMonoBehaviour<Cache>.Instance.state.personData.gender = Gender.Male;
				SingletonMonoBehaviour<Cache>.Instance.Save();
			}

			// The free flag is taken from freePersonalizations at send time.
			GameService.Instance.Player_Personalize(SingletonMonoBehaviour<Cache>.Instance.state.personData.nick, SingletonMonoBehaviour<Cache>.Instance.state.personData.face, (int)SingletonMonoBehaviour<Cache>.Instance.state.personData.gender, SingletonMonoBehaviour<Player>.Instance.state.selfInfo.freePersonalizations > 0, OnSuccessfulResponse);
		}
	}
	
	public void OnSuccessfulResponse(HttpRequest httpRequest, JObject jResponse)
	{
		UpdateLeaderBoards();

		// Captured before anything changes; the map avatar is replaced below only if this sprite
		// is null, named "null", or an AvatarBlue sprite.
		Sprite emptySprite = SingletonMonoBehaviour<MapPage>.Instance.nickImage.sprite;

		SingletonMonoBehaviour<Player>.Instance.state.moneys = jResponse["player_money"].ToObject<List<Player.Money>>();

		SingletonMonoBehaviour<MetaGameUI>.Instance.UpdateMenu();

		// Checked before the decrement below, so spending is logged only when no free
		// personalization was counted at that point.
		if (SingletonMonoBehaviour<Player>.Instance.state.selfInfo.freePersonalizations <= 0)
		{
			Player.Money money = SingletonMonoBehaviour<Balance>.Instance.GetPersonalizationCost();

			SingletonMonoBehaviour<Analytics>.Instance.LogEvent(AnalyticsEvent.CrystalSpended, new Dictionary<string, object>()
			{
				{ "CrystalsSpended", money.value },
				{ "CrystalsSpendingTarget", CrystalsSpendingTarget.ChangeAvatar }
			});
		}

		SingletonMonoBehaviour<Player>.Instance.state.selfInfo.freePersonalizations--;

		SingletonMonoBehaviour<Player>.Instance.state.selfInfo.nickname = SingletonMonoBehaviour<Cache>.Instance.state.personData.nick;
		// The gender's integer value is stored as skinId, matching what the request sent.
		SingletonMonoBehaviour<Player>.Instance.state.selfInfo.skinId = (int)SingletonMonoBehaviour<Cache>.Instance.state.personData.gender;
		SingletonMonoBehaviour<Player>.Instance.state.selfInfo.faceId = SingletonMonoBehaviour<Cache>.Instance.state.personData.face;

		if (emptySprite == null || emptySprite.name == "null" || emptySprite.name.Contains("AvatarBlue"))
		{
			SingletonMonoBehaviour<MapPage>.Instance.nickImage.sprite = AvatarCollection.Get(SingletonMonoBehaviour<Cache>.Instance.state.personData.face, (int)SingletonMonoBehaviour<Cache>.Instance.state.personData.gender);
		}

		SingletonMonoBehaviour<WindowManager>.Instance.CloseAll();
	}

	private void UpdateLeaderBoards()
	{
		// Skipped when no LeaderBoardPageUI instance exists.
		if (SingletonMonoBehaviour<LeaderBoardPageUI>.DoesInstanceExist())
		{
			SingletonMonoBehaviour<LeaderBoardPageUI>.Instance.UpdateLeader((int)SingletonMonoBehaviour<Cache>.Instance.state.personData.gender, SingletonMonoBehaviour<Cache>.Instance.state.personData.face, SingletonMonoBehaviour<Cache>.Instance.state.personData.nick);
		}
	}

	/// <summary>
	/// Applies the same filter as Personalize and writes the result back into the field.
	/// </summary>
	public void OnSymbolAdded()
	{
		string nickToSend = nickname.text;
		Regex nicknameRegex = new Regex("[^0-9a-zA-Zа-яА-Я_]+");
		
		nickname.text = nicknameRegex.Replace(nickToSend, string.Empty);
	}
	#endregion
}
