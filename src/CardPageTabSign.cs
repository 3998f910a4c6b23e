/*
 * Shows a badge on the cards tab and recomputes it each time CardsPage raises
 * onCardsPageStateChanged, once Init has subscribed. New cards take priority over upgrades: a red
 * "!" when new cards exist and the page is unvisited, a red count of new cards otherwise, then a
 * green count of cards ready to upgrade, else no badge.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class CardPageTabSign : MonoBehaviour
{
    public Sprite greenSprite;
    public Sprite redSprite;

    public Image back;
    public Text signText;

    /// <summary>
    /// Each call adds another subscription, so it is meant to be called once.
    /// </summary>
    public void Init()
    {
        SingletonMonoBehaviour<CardsPage>.Instance.onCardsPageStateChanged += ReinitState;
        ReinitState();
    }

    private void ReinitState()
    {
        var newCardsCount = SingletonMonoBehaviour<Player>.Instance.foundCards.Values.Count(cs => cs.isNew);
        if (newCardsCount > 0 && !SingletonMonoBehaviour<Player>.Instance.cache.cardsPageVisited)
            SetNewCardsUnvisited();

        else if (newCardsCount > 0)
            SetNewCards(newCardsCount);

        else
        {
            // A card counts as ready when the Player has found it and its tile's currentValue has
            // reached maxValue. Maxed tiles hold int.MaxValue as maxValue, so they do not count.
            var readyToUpradeCardsCount = SingletonMonoBehaviour<CardsPage>.Instance.allCards.Values.Count(cd => SingletonMonoBehaviour<Player>.Instance.foundCards.ContainsKey(cd.state.id) && cd.currentValue >= cd.maxValue);
            if (readyToUpradeCardsCount > 0)
                SetUpgradesAvailable(readyToUpradeCardsCount);
            else
                Hide();
        }
    }

    private void Hide()
    {
        back.gameObject.SetActive(false);
    }

    private void SetNewCardsUnvisited()
    {
        back.gameObject.SetActive(true);
        back.sprite = redSprite;
        signText.text = "!";
    }

    private void SetNewCards(int newCards)
    {
        back.gameObject.SetActive(true);
        back.sprite = redSprite;
        signText.text = newCards.ToString();
    }

    private void SetUpgradesAvailable(int cardsToUpgrade)
    {
        back.gameObject.SetActive(true);
        back.sprite = greenSprite;
        signText.text = cardsToUpgrade.ToString();
    }

    /// <summary>
    /// Unsubscribes only while DoesInstanceExist reports a CardsPage, so destroying the badge
    /// during teardown does not go through Instance.
    /// </summary>
    private void OnDestroy()
    {
        if (SingletonMonoBehaviour<CardsPage>.DoesInstanceExist())
            SingletonMonoBehaviour<CardsPage>.Instance.onCardsPageStateChanged -= ReinitState;
    }
}
