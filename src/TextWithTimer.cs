/*
 * Pairs a localized label, set by key in Init, with a timer formatter.
 */
using UnityEngine;
using UnityEngine.UI;

public class TextWithTimer : MonoBehaviour 
{
    public Localizator localizedText;
    public PriceFormatter timerFormatter;

    public void Init(string key)
    {
        localizedText.key = key;
        localizedText.Localize();
    }
}
