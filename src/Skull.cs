/*
 * A straight-flying bullet that also reports each point in targetPositions it passes. On the first
 * flying frame it records the unit XY direction to every target, and on later frames it refreshes
 * them before moving. After the move, it calls onHitTarget with the matching targetDataList entry
 * for any target now behind it. targetDataList must run parallel to targetPositions and be at
 * least as long, and neither list may grow after the first flying frame.
 */
using System.Collections.Generic;
using UnityEngine;

public class Skull : PlainBullet
{
    private Vector3         flyDirection;

    public delegate void OnHitTarget(Skull skull, object data);

    public OnHitTarget      onHitTarget;

    public List<object>     targetDataList = new List<object>();
    public List<Vector3>    targetPositions = new List<Vector3>();
    private List<Vector3>   targetDirections = new List<Vector3>();

    private bool            directionInitialized;
    // ---------------------------------------------------------------------------
    public override void    Shoot(Vector3 to, object data)
    {
        base.Shoot(to, data);
        flyDirection = to - transform.position;
    }

    // ---------------------------------------------------------------------------
    private void CreateTargetDirections()
    {
        targetDirections.Clear();
        foreach (var to in targetPositions)
        {
            var dir = to - transform.position; dir.z = 0.0f; dir.Normalize();
            targetDirections.Add(dir);
        }
    }
    /// <summary>
    /// Refreshing before the move means the check after the move compares the direction from just
    /// before this frame's step with the direction after it.
    /// </summary>
    private void UpdateTargetDirections()
    {
        for(int i = 0; i < targetPositions.Count; i++)
        {
            var to = targetPositions[i];
            var dir = to - transform.position; dir.z = 0.0f; dir.Normalize();
            targetDirections[i] = dir;
        }
    }

    // ---------------------------------------------------------------------------
    private void CheckTargetDirections()
    {
        for (int i = 0; i < targetPositions.Count; i++)
        {
            var to = targetPositions[i];            
            var possibleDir = to - transform.position;
            possibleDir.z = 0.0f;
            possibleDir.Normalize();
            var realDir = targetDirections[i];
            var dot = Vector3.Dot(realDir, possibleDir);
            // A negative dot means this step crossed the target. Because directions are refreshed
            // every frame, each crossing reports once, and crossing back reports again. Targets
            // already behind the launch point are not reported on the first frame.
            if (dot < 0.0f && onHitTarget != null)
            {
                onHitTarget(this, targetDataList[i]);
            }
        }
    }

    protected override void ResetState()
    {
        base.ResetState();
        // Cleared on each pool take-out so the next flight records directions from its own launch
        // point.
        directionInitialized = false;   
    }

    // ---------------------------------------------------------------------------
    protected override void Update()
    {
        if (IsFlying)
        {
            if(!directionInitialized)
            {
                CreateTargetDirections();
                directionInitialized = true;
            }
            else
            {
                UpdateTargetDirections();
            }

            // PlainBullet.Update runs the launch effects, moves the skull and may call RichTarget.
            // The crossing check still runs afterwards in the same frame.
            base.Update();

            CheckTargetDirections();
        }
    }
}
