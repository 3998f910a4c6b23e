/*
 * Runs the leaderboard page with three boards: index 0 global, 1 local and 2 friends. Server or
 * cached responses go through OnLeaderBoardUpdate, which merges the top list with nearby ranks
 * into display entries, requests their avatars from FacebookAdapter and redraws if that tab is
 * shown. UpdateView returns the shown rows to a static pool, then takes rows back out into the top
 * or neighbours grid and rebuilds the feed. Only one row may fetch player info at a time; starting
 * another, scrolling pages or destroying the page aborts it. Facebook events reset avatars, reload
 * friends and fill in avatars as they load.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Audio;

public class LeaderBoardPageUI : SingletonMonoBehaviour<LeaderBoardPageUI>, IPage
{
  [SerializeField]private Text commingSoon;
  [SerializeField]private GameObject itemPrefab;
  [SerializeField]private Transform leaderBoardTopGridHolder;
  [SerializeField]private Transform neighboursGridHolder;
  [SerializeField]private GameObject tabsHolder;
  [SerializeField]private List<GameObject> tabsSelect;
  [SerializeField]private FeedBuilder composer;
  [SerializeField]private GameObject dots;
  [SerializeField]private GameObject unlockedState;
  [SerializeField]private GameObject lockedState;
  [SerializeField]private GameObject facebookConnectButton;
  [SerializeField]private List<Sprite> backgroundSpritesTopThree = new List<Sprite>();
  [SerializeField]private List<Sprite> backroundSpritesUsual = new List<Sprite>();

  /// <summary>
  /// True while the tutorial is unfinished; the page then shows its locked state and loads no data.
  /// </summary>
  private bool leaderBoardLock;
  /// <summary>
  /// Static, so pooled rows and cached flags outlive this page; unused rows sit under
  /// containerPool.
  /// </summary>
  private static Stack<LeaderBoardItemUI> itemsPool = new Stack<LeaderBoardItemUI>(50);
  private static Dictionary<string, Sprite> flags = new Dictionary<string, Sprite>(50);
  /// <summary>
  /// Hidden, scene-persistent parent for pooled rows, created in Init whenever the pool is empty.
  /// </summary>
  private static Transform containerPool = null;
  /// <summary>
  /// Rows on screen now; Clear returns all of them to itemsPool.
  /// </summary>
  private List<LeaderBoardItemUI> items = new List<LeaderBoardItemUI>(50);
  /// <summary>
  /// -1 means no tab is drawn yet; InvokeTabButton ignores a request for the tab already shown.
  /// </summary>
  private int currentIndexTab = -1;
  /// <summary>
  /// Indexed by tab; each board starts empty so a tab can be drawn before any response arrives.
  /// </summary>
  private LeaderBoard[] leaderboards = new LeaderBoard[]
  {
    new LeaderBoard{ items = new List<LeaderBoardItemDescriptionView>() },
    new LeaderBoard{ items = new List<LeaderBoardItemDescriptionView>() },
    new LeaderBoard{ items = new List<LeaderBoardItemDescriptionView>() }
  };
  [SerializeField]private Transform stonesBack;
  /// <summary>
  /// Row whose player-info fetch is pending, or null.
  /// </summary>
  private LeaderBoardItemUI itemWhereRequestInProgress;

  public Transform GetScalableBack(){
    return this.stonesBack;
  }

  public void Init()
  {
    // Set to 0 so the FacebookLoginUpdate call below redraws the global board, then reset to -1 so
    // InvokeTabButton(0) at the end is not skipped as already selected.
    currentIndexTab = 0;

    leaderBoardLock = Balance.Instance.IsTutorialActive && !Player.Instance.state.selfInfo.isTutorialFinished;
    unlockedState.SetActive(!leaderBoardLock);
    lockedState.SetActive(leaderBoardLock);
    tabsHolder.SetActive(!leaderBoardLock);
    tabsSelect.ForEach(t => t.SetActive(false));
    facebookConnectButton.SetActive(false);

    FacebookLoginUpdate(false);

    currentIndexTab = -1;

    // When the pool is empty, a new hidden container is made and 60 rows are created in it.
    if(itemsPool.Count < 1)
    {
      containerPool = new GameObject("LeaderBoardsItems").transform;
      containerPool.hideFlags = HideFlags.HideInHierarchy;
      DontDestroyOnLoad(containerPool);
      AddToPool(60);
    }

    // A locked page stops here, with no subscriptions, cached data or initial tab.
    if(leaderBoardLock)
      return;

    // Avatar loads arrive through AVATAR_UPDATED, while friend-list and login changes reload or
    // reset the boards.
    SocialServices.Instance.onBindFacebook += FacebookFriendsUpdate;
    FacebookAdapter.Instance.Subscribe(new FacebookEventSubscribe
    {
      action = new System.Action<string, Sprite>(FacebookAvatarUpdate),
      requester = this,
      id = FacebookEventId.AVATAR_UPDATED
    });
    FacebookAdapter.Instance.Subscribe(new FacebookEventSubscribe
    {
      action = new System.Action(FacebookFriendsUpdate),
      requester = this,
      id = FacebookEventId.FRIENDS_UPDATED
    });
    FacebookAdapter.Instance.Subscribe(new FacebookEventSubscribe
    {
      action = new System.Action<bool>(FacebookLoginUpdate),
      requester = this,
      id = FacebookEventId.PLAYER_LOGIN_STATE_UPDATED
    });

    // Outside battle, boards are filled at once from cached responses, passed with a null request.
    if(!Player.InBattle)
    {
      var cacheListGlobal = Loader.Instance.GetJsonResponse("get_leaderboard_global");
      var cacheListLocal = Loader.Instance.GetJsonResponse("get_leaderboard_local");

      if(cacheListLocal != null)
        OnLeaderboardLocalUpdate(null, cacheListLocal.jSuccess);
      if(cacheListGlobal != null)
        OnLeaderboardGlobalUpdate(null, cacheListGlobal.jSuccess);

      // The friends cache is used only with a current Facebook session bound to the account.
      if(FacebookAdapter.Instance.State.IsLoggedCurrent && SocialServices.Instance.IsBindFacebook)
      {
        var cacheListFriends = Loader.Instance.GetJsonResponse("get_leaderboard_friends");

        if(cacheListFriends != null)
          OnLeaderboardFriendsUpdate(null, cacheListFriends.jSuccess);
      }
    }

    InvokeTabButton(0);
  }

  protected override void Awake()
  {
    base.Awake();
    // A scroll reset or page change aborts the pending player-info fetch.
    SingletonMonoBehaviour<Pages>.Instance.mfScroll.onResetTouchButtons+= OnPagesResetTouchButton;
    SingletonMonoBehaviour<Pages>.Instance.mfScroll.onPageWillBeChanged+= OnPageWillBeChanged;
  }

  protected override void OnDestroy(){
    base.OnDestroy();

    // Pages may already be gone during teardown, so the page unsubscribes only if it still exists.
    if(SingletonMonoBehaviour<Pages>.DoesInstanceExist()){
      SingletonMonoBehaviour<Pages>.Instance.mfScroll.onResetTouchButtons-= OnPagesResetTouchButton;
      SingletonMonoBehaviour<Pages>.Instance.mfScroll.onPageWillBeChanged-= OnPageWillBeChanged;
    }
    AbortRequestInProgress();

    if(SocialServices.DoesInstanceExist())
      SocialServices.Instance.onBindFacebook -= FacebookFriendsUpdate;
  }

  private void OnPagesResetTouchButton(){
    AbortRequestInProgress();
  }

  private void OnPageWillBeChanged(int newPage){
    AbortRequestInProgress();
  }

  private void FacebookFriendsUpdate()
  {
    // The friends board is requested only outside battle with a current, bound session; the answer
    // fills tab 2.
    if (!Player.InBattle && FacebookAdapter.Instance.State.IsLoggedCurrent
      && SocialServices.Instance.IsBindFacebook)
    {
      GameService.Instance.Player_GetLeaderboardFriends(
        "facebook",
        FacebookAdapter.Instance.State.FriendIds, OnLeaderboardFriendsUpdate, null, null
      );
    }
  }

  private void OnLeaderBoardFacebookAvatarUpdate(int index, string url, Sprite image)
  {
    // Finds the first entry whose avatar_url equals the loaded url and gives it the sprite; the
    // second argument is true only for the board on the shown tab.
    if(leaderboards[index].items.Count > 0)
    {
      var item = leaderboards[index].items.Find(descriptionView =>
        descriptionView != null
        && !string.IsNullOrEmpty(descriptionView.data.avatar_url)
        && descriptionView.data.avatar_url.Equals(url)
      );

      if(item != null)
        item.Update(image, currentIndexTab == index);
    }
  }

  private void FacebookAvatarUpdate(string url, Sprite image)
  {
    OnLeaderBoardFacebookAvatarUpdate(2, url, image);
    OnLeaderBoardFacebookAvatarUpdate(1, url, image);
    OnLeaderBoardFacebookAvatarUpdate(0, url, image);
  }

  private void FacebookLoginUpdate(bool success)
  {
    // On any login change, global and local avatars are dropped and the friends board is emptied
    // until FacebookFriendsUpdate reloads it.
    if(leaderboards[0].items.Count > 0)
      leaderboards[0].items.ForEach(i => i.avatar = null);

    if(leaderboards[1].items.Count > 0)
      leaderboards[1].items.ForEach(i => i.avatar = null);

    leaderboards[2] = new LeaderBoard{items = new List<LeaderBoardItemDescriptionView>()};
    // On the friends tab, the connect button appears when login failed.
    if(currentIndexTab == 2)
      facebookConnectButton.SetActive(!success);
    if(currentIndexTab > -1)
      UpdateView(leaderboards[currentIndexTab]);
  }

  public void InvokeFacebookConnect()
  {
    facebookConnectButton.SetActive(false);
    FacebookAdapter.Instance.Request(FacebookRequestId.LOGIN, null);
  }

  public void InvokeTabButton(int index)
  {
    if (currentIndexTab == index) return;

    tabsSelect.ForEach(t => t.SetActive(false));
    tabsSelect[index].SetActive(true);
    facebookConnectButton.SetActive(false);
    currentIndexTab = index;

    if(currentIndexTab == 2)//friends
    {
      var facebook = FacebookAdapter.Instance;

      // Friends tab without a live login: a login starts if none is pending; otherwise the connect
      // button shows over an emptied board.
      if(!facebook.IsLoggedActual)
      {
        if(!facebook.State.IsLoginRequest)
        {
          facebook.Request(FacebookRequestId.LOGIN, null);
        }
        else
        {
          facebookConnectButton.SetActive(true);
          leaderboards[currentIndexTab] = new LeaderBoard{ items = new List<LeaderBoardItemDescriptionView>() };
          UpdateView(leaderboards[currentIndexTab]);
        }
      }
    }

    // Runs after the branch above too, so the chosen board is drawn in every case.
    UpdateView(leaderboards[currentIndexTab]);
  }

  private void OnLeaderboardFriendsUpdate(HttpRequest httpReq, JObject response)
  {
    OnLeaderBoardUpdate(2, httpReq, response);
  }

  private void OnLeaderboardLocalUpdate(HttpRequest httpReq, JObject response)
  {
    OnLeaderBoardUpdate(1, httpReq, response);
  }

  private void OnLeaderboardGlobalUpdate(HttpRequest httpReq, JObject response)
  {
    OnLeaderBoardUpdate(0, httpReq, response);
  }

  private void OnLeaderBoardUpdate(int index, HttpRequest httpReq, JObject response)
  {
    // Replaces the whole board, so entries from an older response are dropped.
    leaderboards[index] = LeaderBoardCreate(httpReq, response);

    // Every non-empty avatar_url goes in one request; loaded sprites come back through
    // FacebookAvatarUpdate.
    var list = leaderboards[index].items
      .FindAll(item => !string.IsNullOrEmpty(item.data.avatar_url))
      .Select(item => (object)item.data.avatar_url)
      .ToList();

    if(list.Count > 0)
      FacebookAdapter.Instance.Request(FacebookRequestId.AVATAR_REQUEST, list);

    // A hidden tab's board is only stored and is drawn when the tab is selected.
    if(currentIndexTab == index)
      UpdateView(leaderboards[index]);
  }

  /// <summary>
  /// Loads Resources Flags/&lt;id&gt; and caches it by country code; an empty id gives null, and a
  /// cached null is loaded again on the next call.
  /// </summary>
  public static Sprite GetFlag(string id)
  {
    if(string.IsNullOrEmpty(id))
      return null;

    Sprite sprite = null;
    flags.TryGetValue(id, out sprite);

    if (sprite == null) 
    {
      sprite = Resources.Load<Sprite>("Flags/" + id);
      flags[id] = sprite;
    }
    return sprite;
  }

  /// <summary>
  /// playerPosition marks the local player's entry by matching position.
  /// </summary>
  private LeaderBoard LeaderBoardCreate(int playerPosition, List<LeaderBoardItemData> items)
  {
    var leaderboard = new LeaderBoard {items = new List<LeaderBoardItemDescriptionView>()};
    // An empty input returns before playerIndex is set.
    if (items.Count < 1) return leaderboard;
    var pos1 = Balance.Instance.topLeadersRecieved;

    items.ForEach(data =>
    {
      // Places 1 to 3 use their own sprites (place 2 uses backgroundSpritesTopThree[1]). Later
      // places alternate by parity, so 7 uses backroundSpritesUsual[1] and 8 uses [0]. Positions
      // are read as 1-based. Places beyond topLeadersRecieved get placeDown and go to the
      // neighbours grid.
      var item = new LeaderBoardItemDescriptionView
      {
        data = data,
        ownerPlayer = playerPosition == data.position,

        background =
          data.position <= 3 ?
            backgroundSpritesTopThree[data.position-1] :
            backroundSpritesUsual[data.position%2],

        placeDown = data.position > pos1,
        flag = GetFlag(data.country_code),
        face = AvatarCollection.Get(data.face_id, data.skin_id, false, false)
      };
      leaderboard.items.Add(item);
    });

    // -1 when the local player is not among the entries; UpdateLeader checks for this.
    leaderboard.playerIndex = leaderboard.items.FindIndex(item => item.ownerPlayer);
    return leaderboard;
  }

  private LeaderBoard LeaderBoardCreate(HttpRequest httpRequest, JObject response)
  {
    var topLeaders = response["top"].ToObject<List<LeaderBoardItemData>>();
    var neighboringLeaders = response["neighbouring"].ToObject<List<LeaderBoardItemData>>();
    var playerInfo = response["me"].ToObject<LeaderBoardItemData>();
    var items = new List<LeaderBoardItemData>();
    items.AddRange(topLeaders);

    // Window around the player: with neighboursRanksRecieved 3 and the player at 50, between is 2
    // and positions 48 to 52 are kept.
    var pos1 = Balance.Instance.topLeadersRecieved;
    var between = Balance.Instance.neighboursRanksRecieved - 1;
    var min = playerInfo.position - between;
    var max = playerInfo.position + between;

    // A player inside the top block gets no neighbours. Otherwise only neighbours beyond the top
    // block and inside the window are appended.
    if(playerInfo.position > pos1)
    {
      neighboringLeaders = neighboringLeaders.FindAll(data =>
        (data.position > pos1) && !(data.position < min || data.position > max)
      );
      items.AddRange(neighboringLeaders);
    }

    return LeaderBoardCreate(playerInfo.position, items);
  }

  private void UpdateView(LeaderBoard leaderboard)
  {
    // The haze covers the rebuild and is hidden at the end.
    WaitingHaze.Instance.Show(true, 2f);
    Clear();
    var total = leaderboard.items.Count;

    if(total > 0)
    {
      // Tops the pool up to the entry count, so 45 entries with 30 pooled rows adds 15. A negative
      // difference adds nothing, because AddToPool loops only while size is positive.
      var difference = total - itemsPool.Count;
      AddToPool(difference);
      var placeDown = false;

      leaderboard.items.ForEach(data =>
      {
        GetItem(data);
        // Dots and the neighbours grid show only if at least one entry has placeDown.
        if(placeDown == false && data.placeDown)
          placeDown = true;
      });

      if(placeDown)
      {
        dots.SetActive(true);
        neighboursGridHolder.gameObject.SetActive(true);
      }

      // Moves the feed back to the top before Build lays it out again.
      var pos = composer.feedRt.transform.localPosition;
      pos.y = 0f;
      composer.feedRt.transform.localPosition = pos;
      composer.Build();
    }

    WaitingHaze.Instance.Hide(true);
  }

  private void Clear()
  {
    dots.SetActive(false);
    neighboursGridHolder.gameObject.SetActive(false);

    // Rows go back under the hidden container and are deactivated before reuse.
    items.ForEach(item =>
    {
      item.transform.SetParent(containerPool, false);
      item.gameObject.SetActive(false);
      itemsPool.Push(item);
    });
    items.Clear();
  }

  private void AddToPool(int size)
  {
    while (size > 0)
    {
      size--;
      itemsPool.Push(CreateItem(containerPool));
    }
  }

  private LeaderBoardItemUI CreateItem(Transform parent)
  {
    // Each new row starts inactive, and its TouchButton is registered with this page's scroll
    // component and with the pages scroll.
    var inst = Instantiate(itemPrefab);
    inst.SetActive(false);
    inst.transform.SetParent(parent, false);
    
    var scroll = GetComponent<MyFuckingScroll>();
    scroll.RegisterTouchButton(inst.GetComponent<TouchButton>());
    SingletonMonoBehaviour<Pages>.Instance.mfScroll.RegisterTouchButton(inst.GetComponent<TouchButton>());

    var itemUi = inst.GetComponent<LeaderBoardItemUI>();
    // GetItem sets these callbacks again on each reuse.
    itemUi.OnRequest = OnRequest;
    itemUi.OnResponse = OnResponse;
    return itemUi;
  }

  private void OnRequest(LeaderBoardItemUI item)
  {
    // Only one request runs at a time: another row starting one aborts the previous; the same row
    // tapped again is not aborted.
    if(itemWhereRequestInProgress != item 
      && itemWhereRequestInProgress != null
    )
    {
      itemWhereRequestInProgress.AbortRequest();
    }

    itemWhereRequestInProgress = item;
  }

  private void OnResponse(LeaderBoardItemUI item)
  {
    // Called through FinalizeRequest when a fetch ends.
    itemWhereRequestInProgress = null;
  }

  public void AbortRequestInProgress()
  {
    if(itemWhereRequestInProgress != null)
      itemWhereRequestInProgress.AbortRequest();
  }

  private void GetItem(LeaderBoardItemDescriptionView itemView)
  {
    // Makes a new row if the pool has run dry.
    var poolItem = itemsPool.Count > 0 ? itemsPool.Pop() : CreateItem(containerPool);
    poolItem.transform.SetParent(
      itemView.placeDown ? neighboursGridHolder : leaderBoardTopGridHolder, false
    );

    // The entry's update event redraws this row's avatar, flag and nickname.
    itemView.onUpdate += poolItem.OnUpdate;   
    poolItem.OnRequest = OnRequest;
    poolItem.OnResponse = OnResponse;
    poolItem.Init(itemView);
    poolItem.gameObject.SetActive(true);
    items.Add(poolItem);
  }

  /// <summary>
  /// Applies the local player's new face and nickname to their own entry on the global and local
  /// boards, only when both have entries, then redraws the shown tab.
  /// </summary>
  public void UpdateLeader(int gender, int face, string nick)
  {
    if(leaderboards.Length > 0
      && leaderboards[0].items.Count > 0
      && leaderboards[1].items.Count > 0)
    {
      if(leaderboards[0].playerIndex >= 0)
      {
        leaderboards[0].items[leaderboards[0].playerIndex].face = AvatarCollection.Get(face, gender, false, false);
        leaderboards[0].items[leaderboards[0].playerIndex].data.nickname = nick;
        leaderboards[0].items[leaderboards[0].playerIndex].Update(leaderboards[0].items[leaderboards[0].playerIndex].avatar, false);
      }
      if(leaderboards[1].playerIndex >= 0)
      {
        leaderboards[1].items[leaderboards[1].playerIndex].face = AvatarCollection.Get(face, gender, false, false);
        leaderboards[1].items[leaderboards[1].playerIndex].data.nickname = nick;
        leaderboards[1].items[leaderboards[1].playerIndex].Update(leaderboards[1].items[leaderboards[1].playerIndex].avatar, false);
      }
    }

    if(currentIndexTab > -1)
      UpdateView(leaderboards[currentIndexTab]);
  }
}
