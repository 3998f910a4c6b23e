/*
 * Flies along a parabolic arc in the XY plane. Shoot builds a frame from the unit direction to the
 * target and its left normal, plus two quadratic coefficients. Each Update advances along that
 * direction and offsets sideways by the parabola. The bullet arrives early, at disapearPlace of
 * the straight-line distance, and returns to the pool at once.
 */
using UnityEngine;

public class Magnet : Bullet
{
    public float        speed = 1.0f;
    public float        disapearPlace = 0.9f;    // 90% пути выглядит очень красиво во махина намагничивается
    /// <summary>
    /// Largest sideways offset, reached halfway along the line; a negative value bends the arc to
    /// the other side.
    /// </summary>
    public float        normalDeviation;

    private Vector3     toPosition;
    private Vector3     fromPosition;
    private float       magnitude;
    private float       pointOnWay;
    private Vector2     distance;
    private Vector2     normalToDistance;
    private float       aCoef, bCoef;

    //DEBUG
    private bool        debugCalculated;

    // ---------------------------------------------------------------------------
    public override void    Shoot(Vector3 to, object data)
    {
        base.Shoot(to, data);

        toPosition = to;
        fromPosition = transform.position;
        distance = new Vector2(toPosition.x - fromPosition.x, toPosition.y - fromPosition.y);
        magnitude = distance.magnitude;
        // A target at the same XY as the launch point gives zero magnitude and a NaN direction.
        distance = distance / magnitude;    // Нормализуем
        normalToDistance = new Vector2(-distance.y, distance.x);    // и его нормаль
        // y(p) = aCoef·p² + bCoef·p is zero at p = 0 and at p = magnitude, and equals
        // normalDeviation at p = magnitude/2. For magnitude 10 and deviation 2: a = -0.08, b =
        // 0.8, and y(5) = -2 + 4 = 2.
        aCoef = -4.0f * normalDeviation / (magnitude * magnitude);
        bCoef = 4.0f * normalDeviation / magnitude;

        pointOnWay = 0.0f; // Старт пути

        debugCalculated = false;
    }



    // ---------------------------------------------------------------------------
    protected override void Update()
    {
        base.Update();
        if (IsFlying)
        {
            // speed is in world units per second along the straight line; Z stays at the launch Z.
            pointOnWay += speed*Time.deltaTime;
            float y = (aCoef * pointOnWay + bCoef) * pointOnWay;
            Vector2 current = pointOnWay * distance + y * normalToDistance;
            transform.position = fromPosition + new Vector3(current.x, current.y, 0.0f);

            // With the default 0.9, a 10-unit shot ends at 9 units, where the arc with deviation 2
            // is still 0.72 units off the line.
            if (pointOnWay >= magnitude * disapearPlace)
            {
                RichTarget();
            }
        }
    }
    // ---------------------------------------------------------------------------
    protected override void  RichTarget()
    {
        TurnEmission(false);

        if (onRichTarget != null)
            onRichTarget(this.bulletData);

        if (!string.IsNullOrEmpty(richingTargetEffect))
        {
            RapidEffect effect = RapidEffectPool.Instance.GetEffect(richingTargetEffect, transform.position, null);
        }

        IsFlying = false;

        // The return happens immediately here, without the 0.2 s delay Bullet.RichTarget uses.
        BulletPool.Instance.ReturnBullet(this);
    }
}
