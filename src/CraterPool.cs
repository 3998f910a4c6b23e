/*
 * Pools craters under the Field's otherObjectsTransform and keeps its own list of the ones handed
 * out, so other code can read every active crater. GetCrater, ReturnCrater and ReturnAllObjects
 * each update that list alongside the base Pool.
 */
using System.Collections.Generic;
using UnityEngine;

public class CraterPool : Pool
{
	private static CraterPool instance;
	public static CraterPool Instance
	{
		get { return instance; }
	}

    /// <summary>
    /// Holds only craters taken through GetCrater and not yet returned.
    /// </summary>
    private List<Crater> craters = new List<Crater>();

	protected override void Awake()
	{
		base.Awake();

		if (instance != null)
		{
			Debug.LogError("More than one instance of CraterPool");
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

	public Crater GetCrater(string craterName, Vector3 position, int roundsRest)
	{
		GameObject craterGameObject = PullOutObject(craterName, position, SingletonMonoBehaviour<Field>.Instance.otherObjectsTransform);
		Crater crater = craterGameObject.GetComponent<Crater>();
        crater.SetRoundsRest(roundsRest);
        craters.Add(crater);
		return crater;
	}

	public void ReturnCrater(Crater crater)
	{
		ReturnObjectToPool(crater.gameObject);
        craters.Remove(crater);
	}

    public List<Crater> GetActiveCraters()
    {
        // Returns the live list, not a copy, so a caller that changes it also changes the pool's
        // tracking.
        return craters;
    }

    public override void ReturnAllObjects()
    {
        base.ReturnAllObjects();
        // Cleared after the base call, so no returned crater stays listed as active.
        craters.Clear();
    }
}
