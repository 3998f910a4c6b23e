/*
 * Plays the configured sound whenever this component becomes enabled.
 */
using UnityEngine;
using Audio;

public class OnEnableSound : MonoBehaviour 
{
	[SerializeField]private string soundId;

	void OnEnable()
	{
		AudioService.Instance.Play(soundId);
	}
}
