/*
 * Moves straight toward the target in the XY plane at a constant speed each frame. When a step
 * overshoots, it snaps onto the target's X and Y and arrives.
 */
using UnityEngine;

public class PlainBullet : Bullet
{
    public float speed = 1.0f;

    // ---------------------------------------------------------------------------
    protected override void Update()
    {
        base.Update();
        if (IsFlying)
        {
            Vector3 flyTo0 = targetPoint - transform.position;
            flyTo0.z = 0.0f;
            Vector3 flyTo = flyTo0.normalized;
            transform.position += flyTo * speed * Time.deltaTime;

            Vector3 distVector0 = targetPoint - transform.position;
            distVector0.z = 0.0f;
            Vector3 distVector = distVector0.normalized;

            float        dot = Vector3.Dot(flyTo, distVector);

            // A negative dot product means this step passed the target, because the remaining
            // direction now points backwards. For example, 0.3 units left with a 0.5 step flips
            // the sign. The snap keeps the bullet's Z.
            if (dot < 0.0f)
            {
                Vector3 pos = transform.position;
                pos.x = targetPoint.x;
                pos.y = targetPoint.y;
                transform.position = pos;
                RichTarget();
            }
        }
    }
}
