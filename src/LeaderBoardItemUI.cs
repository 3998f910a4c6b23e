/*
 * Draws one leaderboard row from a LeaderBoardItemDescriptionView and loads that player's full
 * profile when the row is tapped. Init sets the backgrounds and labels, then calls OnUpdate, which
 * redraws the avatar, flag and nickname. OnClick shows a spinner over the place number, raises
 * OnRequest and asks GameService for player info. A successful answer opens PlayerInfoWindow, and
 * the final callback restores the label and raises OnResponse.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class LeaderBoardItemUI : MonoBehaviour
{
  #region Sub-struct

  /// <summary>
  /// Profile for PlayerInfoWindow, read from the server's player_info object;
  /// OnSuccessfulPlayerInfo then overwrites several fields from the row.
  /// </summary>
  [System.Serializable]
  public class PlayerInfo
  {
    public int draws;
    public int wins;
    public int max_rating;
    public int loses;
    public List<Card> deck;
    public string nickname;
    /// <summary>
    /// Nullable, so a value missing from the JSON stays null rather than zero.
    /// </summary>
    public int? rating;
    public int? face_id;
    public int? skin_id;
    public string country_code;
    public int? level;
    public bool? ownerPlayer;
    public Sprite avatar;
    public string avatar_url;
  }

  [System.Serializable]
  public class Card
  {
    public int card_id;
    public int level;
    public int amount;
  }

  #endregion

  /// <summary>
  /// Index 0 is the first-place background and index 1 is for every other place; Init enables
  /// exactly one.
  /// </summary>
  [SerializeField]private Image[] backgroundsImage;
  [SerializeField]private Text placeLabel;
  [SerializeField]private Text nickLabel;
  [SerializeField]private Text nickLabelWithFlag;
  [SerializeField]private Text rankLabel;
  [SerializeField]private Text levelLabel;
  /// <summary>
  /// Highlight for the local player's row: index 0 when they are first, index 1 otherwise.
  /// </summary>
  [SerializeField]private Image[] backgroundsPlayerImage;
  [SerializeField]private GameObject levelHolder;
  [SerializeField]private GameObject avatarHolder;
  [SerializeField]private Image avatarImage;
  [SerializeField]private Image flagSmallImage;
  [SerializeField]private Image flagBigImage;
  [SerializeField]private GameObject flagBigHolder;
  [SerializeField]private GameObject flagSmallHolder;
  [SerializeField]private Animator requestInProgressIndicator;

  private LeaderBoardItemDescriptionView item;
  /// <summary>
  /// Non-null only while a fetch started by OnClick is running; AbortRequest cancels through it.
  /// </summary>
  private HttpRequest httpRequestInProgress; 
  public System.Action<LeaderBoardItemUI> OnRequest;
  public System.Action<LeaderBoardItemUI> OnResponse;

  public void Init(LeaderBoardItemDescriptionView itemIn)
  {
    item = itemIn;

    // Position 1 gives index 0 and hides background 1; position 5 gives index 1 and hides
    // background 0, so a pooled row never keeps both.
    var backgroundIndex = (item.data.position == 1)? 0 : 1;

    // Backgrounds
    backgroundsImage[(item.data.position == 1)? 1 : 0].enabled = false;
    backgroundsImage[backgroundIndex].enabled = true;
    backgroundsImage[backgroundIndex].sprite = item.background;

    placeLabel.text = item.data.position.ToString();
    rankLabel.text = item.data.rating.ToString();
    levelLabel.text = item.data.level.ToString();

    backgroundsPlayerImage[0].enabled = item.ownerPlayer && item.data.position == 1;
    backgroundsPlayerImage[1].enabled = item.ownerPlayer && item.data.position != 1;

    // The level badge is hidden when the level is zero or less.
    levelHolder.SetActive(item.data.level > 0);
    OnUpdate();
  }

  public void OnClick()
  {
    SingletonMonoBehaviour<Audio.AudioService>.Instance.Play("common_tap");

    // Raised before the fetch starts, so the page can abort another row's pending request.
    if(OnRequest != null)
      OnRequest(this);

    requestInProgressIndicator.gameObject.SetActive(true);
    requestInProgressIndicator.Play("PlayFrames",0, 0f);
    placeLabel.gameObject.SetActive(false);

    // The callback passed last runs FinalizeRequest.
    httpRequestInProgress = GameService.Instance.Social_PlayerInfo(
      item.data.player_id,
      OnSuccessfulPlayerInfo,
      null,null,
      delegate(HttpRequest httpReq) { FinalizeRequest(); }
    );
  }

  public void AbortRequest()
  {
    if(httpRequestInProgress != null)
    {
      // OnResponse is not raised on abort.
      httpRequestInProgress.bestRequest.Abort();
      httpRequestInProgress = null;
      requestInProgressIndicator.gameObject.SetActive(false);
      placeLabel.gameObject.SetActive(true);
    }
  }

  private void FinalizeRequest()
  {
    if(OnResponse != null)
      OnResponse(this);

    requestInProgressIndicator.gameObject.SetActive(false);
    placeLabel.gameObject.SetActive(true);
    httpRequestInProgress = null;
  }

  public void OnSuccessfulPlayerInfo(HttpRequest httpReq, JObject jResponse)
  {
    var playerInfo = jResponse["player_info"].ToObject<PlayerInfo>();

    playerInfo.country_code = item.data.country_code;
    playerInfo.face_id = item.data.face_id;
    playerInfo.skin_id = item.data.skin_id;
    playerInfo.rating = item.data.rating;
    playerInfo.nickname = item.data.nickname;

    // The local player's level comes from live Player state; other players use the row's level.
    playerInfo.level = item.ownerPlayer?
      Player.Instance.state.selfInfo.level : item.data.level;

    playerInfo.avatar = item.Avatar;
    playerInfo.ownerPlayer = item.ownerPlayer;

    var window = WindowManager.Instance.Open<PlayerInfoWindow>();
    window.Init(playerInfo);
  }

  public void OnUpdate()
  {
    // Everything is hidden first because pooled rows may still show a previous player's avatar or
    // flag.
    avatarHolder.SetActive(false);
    flagBigHolder.SetActive(false);
    flagSmallHolder.SetActive(false);
    nickLabel.enabled = false;
    nickLabelWithFlag.enabled = false;

    // With an avatar, the flag moves to the small badge; without one, it fills the big slot.
    if(item.Avatar != null)
    {
      avatarImage.sprite = item.Avatar;
      avatarHolder.SetActive(true);

      if(item.flag != null)
      {
        flagSmallImage.sprite = item.flag;
        flagSmallHolder.SetActive(true);
      }
    }
    else
    {
      if(item.flag != null)
      {
        flagBigImage.sprite = item.flag;
        flagBigHolder.SetActive(true);
      }
    }

    NickNameUpdate(
      item.flag == null && item.Avatar == null? nickLabel : nickLabelWithFlag
    );
  }

  private void NickNameUpdate(Text label)
  {
    label.enabled = true;
    // Falls back from the row nickname, to the localized "you" for the local player, to Balance's
    // default nickname for anyone else.
    label.text = !string.IsNullOrEmpty(item.data.nickname)?
      item.data.nickname :
      item.ownerPlayer ?
        SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString(
          "you", Localizator.language
        ) : 
        SingletonMonoBehaviour<Balance>.Instance.GetDefaultNickname();

    label.GetComponent<Localizator>().FitText();
  }
}
