/*
 * Slides its transform left by a given distance with SmoothDamp and reports each frame's moved
 * distance through onScrolling. Once within 0.001 units of the target, it fires onScrolled a
 * single time. Stop cancels the scroll without firing.
 */
using UnityEngine;

public class Strip : MonoBehaviour
{
    public delegate void OnScrolled();

    public OnScrolled onScrolled;
    public delegate void OnScrolling(float dx);
    public OnScrolling onScrolling;

    public float scrollingSmoothTime;

    private bool scrolling;

    Vector3 velocity = Vector3.zero;
    Vector3 targetPosition = Vector3.zero;

    void Update()
    {
        ScrollingUpdate();
    }

    void ScrollingUpdate()
    {
        if (scrolling)
        {
            var _lastPos = transform.position;
            transform.position = Vector3.SmoothDamp(transform.position, targetPosition, ref velocity, scrollingSmoothTime);
            if (onScrolling != null)
            {
                float _dx = (transform.position - _lastPos).magnitude;
                onScrolling(_dx);
            }
            var _distance = transform.position - targetPosition;
            if (_distance.magnitude < 0.001f)
            {
                transform.position = targetPosition;
                scrolling = false;
                if (onScrolled != null) onScrolled();
            }
        }
    }

    public void Scroll(float delta)
    {
        scrolling = true;
        // The target is measured from the current position, so a Scroll during a scroll moves
        // delta from wherever the strip is now, not from the earlier target.
        targetPosition = transform.position - new Vector3(delta, 0, 0);
    }

    public void Stop()
    {
        scrolling = false;
    }
}
