/*
 * Plays the configured sound through the audio service on every pointer press on this object.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using Audio;

public class OnPointerDownSound : MonoBehaviour, IPointerDownHandler 
{
	[SerializeField]private string soundId;

	public void OnPointerDown(PointerEventData eventData)
	{
		var audioService = AudioService.Instance;
		audioService.Play(soundId);
	}
}
