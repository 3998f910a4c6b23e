using UnityEngine;

/// <summary>
/// BuffIcon, Feed and HealthText are put to a separate prefab together: BuffPanel
/// The positions and scales of IconPanel and FeedPanel are balanced for different counts of feed lines by FeedTextCell
/// using feedTransform reference. So 
/// - Message 
/// - Value
/// - Duration
/// fields will be set by Feed's FeedText (which is a FeedTextCell instance)
/// while Fadeing colors are get from FadingColors holder object
///
/// 
/// From view side BuffPanel doesn't hold logic, it is used as palceholder for
/// both Icon and text.
///
/// The show/hide logic and animations are inside Feed, 
/// </summary>
public class BuffPanel : MonoBehaviour
{
	/// <summary>
	/// Set in the prefab; this class only holds this reference and PersonId for other components to
	/// read.
	/// </summary>
	public RectTransform feedTransform;

	public string PersonId { get; set; }

	void Start()
	{
	
	}

	void Update()
	{
	
	}
}
