using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Pooled message line; its owner learns about returns through onReturnToPool.
/// </summary>
public class Message : MonoBehaviour, IPooledObject
{
	public Animator animator;
	public Text messageText;
    public Action<Message> onReturnToPool;

	// Использование префабов и объектного пула, т.к. SetParent() вызывает перестроение лэяута и
	// резко уменьшает производительность, если делать его при каждом создании сообщения

    public void OnCreatedInPool()
    {
    }

    public void OnTakedOutFromPool()
    {
    }

    /// <summary>
    /// Runs just before the pool takes the object back, so the owner can drop its reference.
    /// </summary>
    public void OnWillBeReturnedToPool()
    {
        if (onReturnToPool != null)
        {
            onReturnToPool(this);
        }
    }

	/// <summary>
	/// Restarts the named state from its first frame even if it is already playing.
	/// </summary>
	public void Show(string stateName)
	{		
		animator.Play(stateName, 0, 0);
	}

	private void BackToPool()
	{
        MessagePool.Instance.ReturnMessage(this);
	}
}
