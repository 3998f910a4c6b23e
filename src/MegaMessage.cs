using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Message that destroys itself after lifeTime seconds and reports it through onMessageDestroy.
/// </summary>
public class MegaMessage : MonoBehaviour
{
    public delegate void OnMessageDestroy();

	public MegaMessage.OnMessageDestroy onMessageDestroy;
	public float lifeTime;

	public Animator animator;

	private float angle = 0.0f;
    // Use this for initialization
    void Start()
    {
		Destroy (gameObject, lifeTime);
    }
    // Update is called once per frame
    void Update()
    {
		
    }

	/// <summary>
	/// Also runs when the scene unloads, so the callback can fire outside the normal lifetime.
	/// </summary>
	void OnDestroy()
	{
		if (onMessageDestroy != null)
		{
			onMessageDestroy();
		}
	}
}
