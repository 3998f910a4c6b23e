using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

/// <summary>
/// HealthText is a placeholder for Feed's FeedText.
/// </summary>
public class HealthText : MonoBehaviour
{
	/// <summary>
	/// Only holds the Text reference; Awake, Start and Update are empty.
	/// </summary>
	public Text text;

	void Awake()
	{
	}

	void Start()
	{
	}

	void Update()
	{
	}
}
