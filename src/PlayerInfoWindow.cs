/*
 * Fills a player profile popup, either from the local player's own state (Init()) or from a
 * leaderboard entry (Init(PlayerInfo)). Both paths set the name, avatar, HP derived from level,
 * game counts, win rate, flag and ratings. They then grow the pooled card list up to the max deck
 * size and show one card view per deck entry, hiding the rest. The playerOwner flag, set by each
 * Init, decides whether the personalize button shows and how a card click opens the card info
 * window.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

public class PlayerInfoWindow : Window
{
	public Text HP;
	public Text PlayerName;
	public Text Level;
	public Image Icon;

	public Text WinGames;
	public Text DrawGames;
	public Text CommonGames;
	public Image CountryFlagIcon;
	public GameObject CountryFlag;
	public Text MaxRating;
	public Text CurrentRating;
	public Text WinRatio;

	public GridBuilder DeckCards;
    public GameObject PlayerInfoCardPrefab;
	/// <summary>
	/// Pooled card views reused across Init calls: the list only grows, up to the max deck size,
	/// and unused entries are hidden rather than destroyed.
	/// </summary>
	public List<PlayerInfoCard> cards = new List<PlayerInfoCard>();

	/// <summary>
	/// True when the shown profile is the local player's; written by each Init and read by
	/// OnCardClick and the personalize button check.
	/// </summary>
	private bool playerOwner;

    public GameObject personalizeButton;

    public override void OnOpen()
    {
        base.OnOpen();
        SingletonMonoBehaviour<Audio.AudioService>.Instance.Play("show_popup");
    }

    /// <summary>
    /// Rounds the percentage to two decimals: with 7 wins out of 9 games, 10000*7/9 = 7777.78
    /// rounds to 7778, which gives 77.78 and shows "77.78 %". Zero games shows "0.00 %" instead of
    /// dividing by zero.
    /// </summary>
    private void SetWinRate(int wins, int totalGames)
    {
        float ratio = 0;
        if (totalGames != 0)
        {
            int ratioTranslator = Mathf.RoundToInt(10000f * wins / totalGames);
            ratio = ratioTranslator / 100f;
        }
        WinRatio.text = string.Format("{0:0.00} %", ratio);
    }

	public void Init()
	{
        this.playerOwner = true;
        Player.SelfInfo self = SingletonMonoBehaviour<Player>.Instance.state.selfInfo;

        // A player without a nickname gets the localized "you" label. Otherwise the Localizator
        // key is cleared before the raw nickname is written into the text.
        if (self.nickname == null)
        {
            PlayerName.GetComponent<Localizator>().key = "you";
            PlayerName.GetComponent<Localizator>().Localize();
        }
        else
        {
            PlayerName.GetComponent<Localizator>().key = string.Empty;
            PlayerName.text = SingletonMonoBehaviour<Player>.Instance.state.selfInfo.nickname;
            PlayerName.GetComponent<Localizator>().FitText();
        }

        // The avatar reuses the sprite currently shown on the map page's nick image.
        Icon.sprite = SingletonMonoBehaviour<MapPage>.Instance.nickImage.sprite;
        HP.text = "" + SingletonMonoBehaviour<Balance>.Instance.GetHP(self.level);
        Level.text = "" + self.level;

        WinGames.text = "" + self.wins;
        DrawGames.text = "" + self.draws;
        // Total games is draws + wins + loses and is also the win-rate denominator, so draws lower
        // the ratio: 3 wins, 1 draw and 0 losses gives 75.00 %.
        CommonGames.text = "" + (self.draws + self.wins + self.loses);
        SetWinRate(self.wins, self.draws + self.wins + self.loses);

        // The flag object is hidden entirely when there is no country code.
        if(self.countryCode != null)
        {
            CountryFlag.SetActive(true);
            CountryFlagIcon.sprite = LeaderBoardPageUI.GetFlag(self.countryCode);
        }
        else
        {
            CountryFlag.SetActive(false);
        }
        
        MaxRating.text = "" + self.maxRating;
        CurrentRating.text = "" + self.rating;

        int deckId = SingletonMonoBehaviour<Player>.Instance.state.selfInfo.activeDeck;
        // The active deck is looked up by id among the player's decks.
        Player.Deck deck = SingletonMonoBehaviour<Player>.Instance.state.decks.Find(d => d.id == deckId);

        // Tops the pool up to the max deck size. Each new view is parented to the grid and wired
        // to OnCardClick once, at creation.
        if (cards.Count != SingletonMonoBehaviour<Balance>.Instance.GetMaxDeckSize())
        {
            for (int i = cards.Count; i < SingletonMonoBehaviour<Balance>.Instance.GetMaxDeckSize(); i++)
            {
                GameObject cardGo = Instantiate(PlayerInfoCardPrefab);
                cardGo.transform.SetParent(DeckCards.transform, false);
                PlayerInfoCard card = cardGo.GetComponent<PlayerInfoCard>();
                card.onClick = OnCardClick;
                cards.Add(card);
            }
        }
        // Card views follow deck order. Each card's level is taken from the player's owned card
        // with the same id, and views beyond the deck's length are hidden.
        for (int i = 0; i < cards.Count; i++)
        {
            if (i < deck.cards.Count)
            {
                cards[i].gameObject.SetActive(true);
                cards[i].Init(deck.cards[i], SingletonMonoBehaviour<Player>.Instance.state.cards.Find(c => c.id == deck.cards[i]).level);
            }
            else
            {
                cards[i].gameObject.SetActive(false);
            }
        }

        // The button needs an own profile, plus either no active tutorial or a finished one. Here
        // playerOwner is always true, so only the tutorial decides.
        bool showPersonalizeButton = (!SingletonMonoBehaviour<Balance>.Instance.IsTutorialActive || SingletonMonoBehaviour<Player>.Instance.state.selfInfo.isTutorialFinished) && playerOwner;
        personalizeButton.SetActive(showPersonalizeButton);

        // Build runs last, after every card view has been activated or hidden.
        DeckCards.Build();
	}

    /// <summary>
    /// Replaces the cached personalization data with a fresh record holding the current nickname
    /// and saves the cache before opening the gender window with Gender.Unknown.
    /// </summary>
    void ShowPersonalizedWindow()
    {
        SingletonMonoBehaviour<Cache>.Instance.state.personData = new Cache.PersonalizedData();
        SingletonMonoBehaviour<Cache>.Instance.state.personData.nick = SingletonMonoBehaviour<Player>.Instance.state.selfInfo.nickname;
        SingletonMonoBehaviour<Cache>.Instance.Save();
        QuickRegistrationGenderWindow quickRegistration =
            SingletonMonoBehaviour<WindowManager>.Instance.Open<QuickRegistrationGenderWindow>();
        quickRegistration.Init(Gender.Unknown);
    }

    public void OnChangeAvatarClicked()
    {
        ShowPersonalizedWindow();
    }

    /// <summary>
    /// On an own profile the card is opened as from the card shop, using the found card indexed by
    /// cardId, and cardLevel is not used. Other players' cards open through SetCardEnemy with the
    /// id and level.
    /// </summary>
    public void OnCardClick(int cardId, int cardLevel)
    {
        CardInfoWindow cardInfo = SingletonMonoBehaviour<WindowManager>.Instance.Open<CardInfoWindow>();
        if (this.playerOwner)
        {
            cardInfo.fromCardShop = true;
            cardInfo.SetCard(SingletonMonoBehaviour<Player>.Instance.foundCards[cardId], null, true);
        }
        else
        {
            cardInfo.SetCardEnemy(cardId, cardLevel);
        }
	}

	public void Init(LeaderBoardItemUI.PlayerInfo playerInfo)
	{
        // A null ownerPlayer is treated as someone else's profile.
        this.playerOwner = playerInfo.ownerPlayer ?? false;
        PlayerName.GetComponent<Localizator>().key = string.Empty;
        // The key is cleared first so a supplied nickname is not overwritten. A missing nickname
        // shows "you" on an own profile and the balance default nickname otherwise.
        if (playerInfo.nickname == null)
        {
            if (playerOwner)
            {
                PlayerName.GetComponent<Localizator>().key = "you";
                PlayerName.GetComponent<Localizator>().Localize();
            }
            else
            {
                string defaultNickname = SingletonMonoBehaviour<Balance>.Instance.GetDefaultNickname();
                PlayerName.text = defaultNickname;
                PlayerName.GetComponent<Localizator>().FitText();
            }
        }
        else
        {
            PlayerName.text = playerInfo.nickname;
            PlayerName.GetComponent<Localizator>().FitText();
        }

        Icon.sprite = playerInfo.avatar;
		// A missing level falls back to 1 for both HP and the level label; a missing rating shows
		// 0.
		HP.text = "" + SingletonMonoBehaviour<Balance>.Instance.GetHP(playerInfo.level ?? 1);
		Level.text = "" + (playerInfo.level ?? 1);

		WinGames.text = "" + playerInfo.wins;
		DrawGames.text = "" + playerInfo.draws;
		CommonGames.text = "" + (playerInfo.draws + playerInfo.wins + playerInfo.loses);
		SetWinRate(playerInfo.wins, playerInfo.draws + playerInfo.wins + playerInfo.loses);
        if (playerInfo.country_code != null)
        {
            CountryFlag.SetActive(true);
            CountryFlagIcon.sprite = LeaderBoardPageUI.GetFlag(playerInfo.country_code);
        }
        else
        {
            CountryFlag.SetActive(false);
        }
		MaxRating.text = "" + playerInfo.max_rating;
		CurrentRating.text = "" + (playerInfo.rating ?? 0);

        if (cards.Count != SingletonMonoBehaviour<Balance>.Instance.GetMaxDeckSize())
        {
            for (int i = cards.Count; i < SingletonMonoBehaviour<Balance>.Instance.GetMaxDeckSize(); i++)
            {
                GameObject cardGo = Instantiate(PlayerInfoCardPrefab);
                cardGo.transform.SetParent(DeckCards.transform, false);
                PlayerInfoCard card = cardGo.GetComponent<PlayerInfoCard>();
                card.onClick = OnCardClick;
                cards.Add(card);
            }
        }
		for (int i = 0; i < cards.Count; i++)
		{
			if (i < playerInfo.deck.Count)
			{
				cards[i].gameObject.SetActive(true);
                // Levels here come from the leaderboard deck entries themselves, not from the
                // local player's owned cards.
                cards[i].Init(playerInfo.deck[i].card_id, playerInfo.deck[i].level);
			}
			else
			{
				cards[i].gameObject.SetActive(false);
			}
		}

        bool showPersonalizeButton = (!SingletonMonoBehaviour<Balance>.Instance.IsTutorialActive || SingletonMonoBehaviour<Player>.Instance.state.selfInfo.isTutorialFinished) && playerOwner;
        personalizeButton.SetActive(showPersonalizeButton);

		DeckCards.Build();
	}
}
