/*
 * Shows one upgrade parameter counting up from its old value to the old plus added value. Either
 * Init resets the counter and sets the duration to 0.1 seconds per added point; the overload with
 * names also sets the icon and the localized name. Update advances time scaled by the animator
 * speed and plays a counter sound on each new whole number. It ends on the total followed by the
 * added amount inside a GreenColor rich-text tag. FieldAnimationFinished forwards the animation's
 * end to the listener.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class UpgradeInfoBlock : MonoBehaviour 
{
    public Image ParamIcon;
    public Text ParamName;
    public Text ParamValue;

    public List<IconByName> InfoBlockIcons = new List<IconByName>();

    public int defaultValue;
    public int additionalValue;
    public int intermediateValue;

    public delegate void AnimationEnded();
    public AnimationEnded OnAnimationEnded;

    public string GreenColor;

    private float timerTime;
    private float time;
    private Animator animator;

    public void Init(string iconSpriteName, string paramName, int defaultValue, int additionalValue)
    {
        time = 0;
        this.defaultValue = defaultValue;
        this.additionalValue = additionalValue;
        this.intermediateValue = defaultValue;
        InitSprite(iconSpriteName);
        ParamName.GetComponent<Localizator>().key = paramName;
        ParamName.GetComponent<Localizator>().Localize();
        
        animator = GetComponent<Animator>();
        // Example: additionalValue 5 gives 0.5 s, and at 0.2 s the text reads default plus 2; with
        // 0 nothing counts and the text stays at the default.
        timerTime = 0.1f * additionalValue;
        ParamValue.text = defaultValue.ToString();
    }

    private void InitSprite(string spriteName)
    {
        // Logs an error and keeps the current sprite when no entry matches.
        if (InfoBlockIcons.Find(i => i.name == spriteName) != null)
        {
            ParamIcon.sprite = InfoBlockIcons.Find(i => i.name == spriteName).sprite;
        }
        else
        {
            Debug.LogError("No sprite named " + spriteName + " was found in InfoBlockIcons!");
        }
    }

    public void Init(int defaultValue, int additionalValue)
    {
        time = 0;
        this.defaultValue = defaultValue;
        this.additionalValue = additionalValue;
        this.intermediateValue = defaultValue;

        animator = GetComponent<Animator>();
        timerTime = 0.1f * additionalValue;
        ParamValue.text = defaultValue.ToString();
    }

    void Update()
    {
        if (time < timerTime)
        {
            // Scaled by the animator speed, so a faster animator also speeds up the count.
            time += Time.deltaTime * animator.speed;
            var i = Mathf.RoundToInt(Mathf.Lerp(defaultValue, defaultValue + additionalValue, time / timerTime));
            ParamValue.text = i.ToString();
            if (i != intermediateValue)
            {
                Audio.AudioService.Instance.Play("counter");
                intermediateValue = i;
            }
            if (time >= timerTime)
            {
                ParamValue.text = (defaultValue + additionalValue) + "<color=" + GreenColor + "> +" + additionalValue + "</color>";
            }
        }
    }

    public void FieldAnimationFinished()
    {
        if (OnAnimationEnded != null)
            OnAnimationEnded();
    }
}
