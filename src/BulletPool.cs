/*
 * Singleton pool for bullets. GetBullet takes an instance by name from the base Pool at a start
 * point and launches it toward a target. ReturnBullet hands the bullet's GameObject back to the
 * pool.
 */
using UnityEngine;

public class BulletPool : Pool 
{
	private static BulletPool instance;
	public static BulletPool Instance 
	{
		get { return instance; }
	}

	protected override void Awake()
	{
		base.Awake();

		// A second pool only logs an error and leaves the first one as Instance.
		if (instance != null)
		{
			Debug.LogError("More than one instance of BulletPool");
		}
		else
			instance = this;
	}

	/// <summary>
	/// Clears the static reference only when this object is the registered one.
	/// </summary>
	private void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}
	}

	public Bullet GetBullet (string bulletName, Vector3 from, Vector3 to, object data = null, Transform parentTransform = null)
	{
		GameObject bulletGameObject = PullOutObject(bulletName, from, parentTransform);

		Bullet bullet =  bulletGameObject.GetComponent<Bullet>();

		// Shoot runs on every fetched bullet, so the caller always gets it already in flight.
		bullet.Shoot(to, data);
		return bullet;
	}

	public void ReturnBullet(Bullet bullet)
	{
		ReturnObjectToPool(bullet.gameObject);
	}
}
