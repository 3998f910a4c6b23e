/*
 * Plays the configured sound whenever this component becomes disabled.
 */
using UnityEngine;
using Audio;

public class OnDisableSound : MonoBehaviour 
{
	[SerializeField] private string soundId;

	void OnDisable()
	{
        AudioService.Instance.Play(soundId);
	}
}
