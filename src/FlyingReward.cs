/*
 * Pooled reward icon that flies from a point to a target with the same constant-then-decelerating
 * motion as FlyingItem. It calls an optional finish action on arrival, then goes back to
 * FlyingRewardPool instead of being destroyed. Create spawns several at once, each starting from a
 * random spot within 0.5 units of the source and with its own random duration.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;

public class FlyingReward : MonoBehaviour, IPooledObject
{
    public float totalPath = 1f;
    public float decelerationPoint = 0.75f;
    public float decelerationTime = 0.5f;

    public float totalTime = 1f;

    public Image icon;

    private Vector3 source;
    private Vector3 destination;

    private bool needsToFly;

    private float timePassed;

    private float speed;
    private float deceletation;

    private float path;

    private bool needShine;

    public List<Sprite> sprites = new List<Sprite>();

    private Action flyFinishAction;

    private IPooledObject _pooledObjectImplementation;

    public static void Create(int type, int count, Vector3 source, Vector3 target,
							  Transform parent, Action finishAction) {
		for (int i = 0; i < count; i++)
		{
			var circle = (Vector3)(UnityEngine.Random.insideUnitCircle * 0.5f);
			FlyingReward _fObj = FlyingRewardPool.Instance.GetFlyingReward("FlyingReward", source + circle);
			_fObj.transform.SetParent(parent, false);
			_fObj.transform.localScale = Vector3.one;
			// finishAction is given to every copy, so it runs count times.
			_fObj.Init(type, finishAction);
			// totalTime is set before Fly because Fly derives speed and deceleration from it. With
			// decelerationTime 0.5 and a duration of 0.3, every frame is in the decelerating
			// branch: a = 1 / (0.15 - 0.125) = 40 and v = 20, and the path still reaches 1 at 0.3
			// s.
			_fObj.totalTime = UnityEngine.Random.Range(0.3f, 0.75f);
			_fObj.Fly(source + circle, target);
		}
    }

    public void Init(int itemId, Action flyFinish = null)
    {
        this.flyFinishAction = flyFinish;
        // itemId indexes the sprites list directly.
        icon.sprite = sprites[itemId];
    }

    public void Fly(Vector3 from, Vector3 to)
    {
        timePassed = 0f;
        path = 0f;
        source = from;
        destination = to;
        needsToFly = true;

        deceletation = totalPath / (decelerationTime * totalTime - (decelerationTime * decelerationTime) / 2f);
        speed = deceletation * decelerationTime;
    }

    void Update()
    {
        if (needsToFly)
        {
            timePassed += Time.deltaTime;
            if (timePassed < totalTime)
            {
                if (timePassed > (totalTime - decelerationTime))
                {
                    path = speed * timePassed - deceletation * (timePassed - (totalTime - decelerationTime)) * (timePassed - (totalTime - decelerationTime)) / 2;
                }
                else
                    path = speed * timePassed;
            }
            else
            {
                needsToFly = false;
                path = 1f;
                // Runs before the final position is applied and before the object is returned to
                // the pool.
                if (this.flyFinishAction != null) flyFinishAction();
            }
            transform.position = Vector3.Lerp(source, destination, path);
            if (!needsToFly)
                FlyingRewardPool.Instance.ReturnFlyingReward(this);
        }
    }

    #region IPooledObject

    public void OnCreatedInPool ()
    {
    }

    public void OnTakedOutFromPool ()
    {
    }

    public void OnWillBeReturnedToPool ()
    {
    }

    #endregion
}
