using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

/// <summary>
/// A button that shrinks while pressed and fires onClick when released over it. A scroll calls
/// ResetState on its pressed buttons when it starts dragging, so the release does not click.
/// </summary>
public class TouchButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
{
	[SerializeField]
	private bool interactable = true;
	public float pressedScale = 0.9f;
	public UnityEvent onClick = new UnityEvent();

	private Vector3 initialScale;

	public bool IsPressed { get; private set; }

	public bool Interactable
	{
		get { return interactable; }
		set
		{
			interactable = value;
			if (!value)
				ResetState();
		}
	}

	public void OnPointerDown(PointerEventData eventData)
	{
		if (!interactable || !enabled || IsPressed)
			return;
		IsPressed = true;
		initialScale = transform.localScale;
		transform.localScale = initialScale * pressedScale;
	}

	public void OnPointerUp(PointerEventData eventData)
	{
		if (!IsPressed)
			return;
		ResetState();
		onClick.Invoke();
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		ResetState();
	}

	public void ResetState()
	{
		if (!IsPressed)
			return;
		IsPressed = false;
		transform.localScale = initialScale;
	}
}
