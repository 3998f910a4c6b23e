/*
 * Flight is driven by an attached Jump component. Shoot starts a jump from the current position to
 * the target and registers OnJumpIsOver, which calls RichTarget when the jump ends. Update only
 * turns the rocket toward the jump's next way point and does not call Bullet.Update, so the
 * launch-time particle and animator restart does not run for rockets.
 */
using UnityEngine;

public class Rocket : Bullet
{
    public Jump jump;

    // ---------------------------------------------------------------------------
    public override void    Shoot(Vector3 to, object data)
    {
        base.Shoot(to, data);
        Vector3 fromPos = transform.position;
        Vector3 toPos = to;
        jump.onJumpIsOver = OnJumpIsOver;
        jump.StartJump(fromPos, toPos, null, false);

        // A LayerOrderSorter must be on the same object; otherwise GetComponent returns null and
        // the next line throws.
        var laySorter = GetComponent<LayerOrderSorter>();

        laySorter.SetTargetPosition(toPos);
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

        BulletPool.Instance.ReturnBullet(this);
        IsFlying = false;
    }
    // ---------------------------------------------------------------------------
    private void OnJumpIsOver(object data)
    {
        RichTarget();
    }
    // ---------------------------------------------------------------------------
    protected override void  Update()
    {
        if (IsFlying)
        {
            this.transform.LookAt(jump.GetNextWayPoint());
        }
    }
}
