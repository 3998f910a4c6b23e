/*
 * Fires the same toggleOn or toggleOff trigger on both the icon and text animators so they switch
 * together.
 */
using UnityEngine;

public class TestToggleIco : MonoBehaviour {
    public Animator IconAnimator;
    public Animator TextAnimator;

    public void TriggerOn()
    {
        this.IconAnimator.SetTrigger("toggleOn");
        this.TextAnimator.SetTrigger("toggleOn");
    }

    public void TriggerOff()
    {
        this.IconAnimator.SetTrigger("toggleOff");
        this.TextAnimator.SetTrigger("toggleOff");
    }
}
