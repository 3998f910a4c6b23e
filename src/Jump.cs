/*
 * Moves an object from p1 to p2 over a computed duration, either along a gravity arc or, in fast
 * mode, along a straight line at fastSpeed. When the move ends it reports through onJumpIsOver
 * with the caller's data. StartJump sets up the motion and returns its duration. Update advances
 * t, records in nextWayPoint the point reached 0.01 s later, and snaps to p2 at the end.
 */
using UnityEngine;

public class Jump : MonoBehaviour
{
    public float d;
    public float g;
    public delegate void JumpIsOver(object data);
    public JumpIsOver onJumpIsOver;

    Vector3 p1, p2;

    Vector3 nextWayPoint;

    float vx, vy;

    float T;

    /// <summary>
    /// -1 means idle. StartJump sets 0.001 so the t &gt; 0 test treats the jump as running from the
    /// first frame.
    /// </summary>
    float t = -1;

    object data;

    public bool isFast;

    public float fastSpeed;

    public bool IsFast {
        get { return this.isFast; }
    }
    public Vector3 GetNextWayPoint()
    {
        return nextWayPoint;
    }

    float YFromT(float t)
    {
        float _result = p1.y + vy * t - g * t * t / 2f;
        return _result;
    }

    float XFromT(float t)
    {
        float _result = p1.x + vx * t;
        return _result;
    }

    float YLerp(float t)
    {
        float _result = Mathf.Lerp(p1.y, p2.y, t / T);
        return _result;
    }

    float XLerp(float t)
    {
        float _result = Mathf.Lerp(p1.x, p2.x, t / T);
        return _result;
    }

    void Update()
    {
        if (t > 0)
        {
            t += Time.deltaTime;
            float _y, _x;
            if (isFast) {
                _y = YLerp(t);
                _x = XLerp(t);
                float _y1 = YLerp(t + 0.01f);
                float _x1 = XLerp(t + 0.01f);
                nextWayPoint = new Vector3(_x1, _y1, transform.position.z);
            } else {
                _y = YFromT(t);
                _x = XFromT(t);
                float _y1 = YFromT(t + 0.01f);
                float _x1 = XFromT(t + 0.01f);
                nextWayPoint = new Vector3(_x1, _y1, transform.position.z);
            }
            transform.position = new Vector3(_x, _y, transform.position.z);

            if (t >= T)
            {
                t = -1;
                transform.position = p2;
                if (onJumpIsOver != null) onJumpIsOver(data);
            }
        }
    }

    public float StartJump(Vector3 _p1, Vector3 _p2, object _data, bool _isFast = false)
    {
        if (t > 0)
        {
            return 0f;
        }

        p1 = _p1;
        p2 = _p2;
        data = _data;
        t = 0.001f;
        isFast = _isFast;
        if (isFast) {
            T = Vector3.Distance(p1, p2) / fastSpeed;
        } else {
            // Duration that puts the arc's apex d above the higher endpoint. Example: d 1, g 2 and
            // a rise of 3 give T = (2 + 1) * 1 = 3 and vy = 4, so the apex is 16 / 4 = 4 = 3 + 1.
            T = (Mathf.Sqrt(d + Mathf.Abs(p2.y - p1.y)) + Mathf.Sqrt(d)) * Mathf.Sqrt(2 / g);

            vx = (p2.x - p1.x) / T;
            vy = (p2.y - p1.y) / T + g * T / 2;
        }
        return T;
    }
}
