/*
 * Plays a sequence of unlocked-card reveals. Init places one card per id under the matching base
 * transform and enables only the first card's animator. Each card's finish event advances the
 * index and enables the next card. Speed changes apply to the card currently animating and to
 * those started later.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class UnlockedCardPositioning : MonoBehaviour
{
    public delegate void AllCardsAnimationPlayed();
    public AllCardsAnimationPlayed OnAllCardsAnimationPlayed;

    public Transform[] BaseTransforms;

    public GameObject UnlockedCardPrefab;

    private int currentAnimatedCard = 0;
    private List<UnlockedCard> UnlockedCards = new List<UnlockedCard>();
    public float animationSpeed;

    public void SetAnimationSpeed(float speed)
    {
        animationSpeed = speed;
        if (currentAnimatedCard < UnlockedCards.Count)
        {
            UnlockedCards[currentAnimatedCard].GetComponent<Animator>().speed = speed;
        }
    }

    /// <summary>
    /// Needs at least one id and a base transform for each id, since it indexes both directly.
    /// </summary>
    public void Init(List<int> cardIds)
    {
        animationSpeed = 1f;
        for (int i = 0; i < cardIds.Count; i++)
        {
            GameObject newCard = Instantiate(UnlockedCardPrefab);
            newCard.transform.SetParent(BaseTransforms[i], false);
            UnlockedCard card = newCard.GetComponent<UnlockedCard>();
            card.Init(cardIds[i]);
            card.OnUnlockedCardAnimationFinished += CardUpdateAnimFinished;
            UnlockedCards.Add(card);
        }
        Audio.AudioService.Instance.Play("new_cards_showing");
        UnlockedCards[0].GetComponent<Animator>().enabled = true;
        UnlockedCards[0].GetComponent<Animator>().speed = animationSpeed;
    }

    public void CardUpdateAnimFinished()
    {
        currentAnimatedCard++;

        // The callback fires once currentAnimatedCard reaches the card count minus two, with a
        // minimum of 1. Example: with 5 cards it fires after the third card finishes; with 2 or 3
        // cards, after the first.
        int i = Mathf.RoundToInt(Mathf.Clamp(UnlockedCards.Count - 2, 1, Mathf.Infinity));
        if (currentAnimatedCard == i)
        {
            if (OnAllCardsAnimationPlayed != null)
                OnAllCardsAnimationPlayed();
        }

        //if this is not the last card, start animation of the next card in the queue.
        if (currentAnimatedCard < UnlockedCards.Count)
        {
            Audio.AudioService.Instance.Play("new_cards_showing");
            UnlockedCards[currentAnimatedCard].GetComponent<Animator>().enabled = true;
            UnlockedCards[currentAnimatedCard].GetComponent<Animator>().speed = animationSpeed;
        }
    }

    /// <summary>
    /// Unsubscribes from every card so no handler stays registered after this object is destroyed.
    /// </summary>
    void OnDestroy()
    {
        for (int i = 0; i < UnlockedCards.Count; i++)
        {
            UnlockedCards[i].OnUnlockedCardAnimationFinished -= CardUpdateAnimFinished;
        }
    }
}
