/*
 * Singleton pool for flying rewards. GetFlyingReward takes one by name at a position with no
 * parent transform, and ReturnFlyingReward gives its GameObject back to the base Pool.
 */
using UnityEngine;

public class FlyingRewardPool : Pool
{
    private static FlyingRewardPool instance;
    public static FlyingRewardPool Instance
    {
        get { return instance; }
    }

    protected override void Awake()
    {
        base.Awake();

        // As in the other pools, a duplicate only logs an error. The first instance stays
        // registered, and OnDestroy clears the reference only for that instance.
        if (instance != null)
        {
            Debug.LogError("More than one instance of FlyingRewardPool");
        }
        else
            instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public FlyingReward GetFlyingReward(string flyingRewardName, Vector3 position)
    {
        GameObject bulletGameObject = PullOutObject(flyingRewardName, position, null);

        FlyingReward flyingReward = bulletGameObject.GetComponent<FlyingReward>();

        return flyingReward;
    }

    public void ReturnFlyingReward(FlyingReward reward)
    {
        ReturnObjectToPool(reward.gameObject);
    }
}
