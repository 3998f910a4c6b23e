/*
 * A toggle that swaps between two sprites and passes its id to a click handler.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class NewsToggle : MonoBehaviour
{
	public int id;

	public Image toggleImage;

	public Sprite enabledSprite;
	public Sprite disabledSprite;

	public Action<int> onClick;

	/// <summary>
	/// The id lets a single handler serve many toggles.
	/// </summary>
	public void OnClick()
	{
		if (onClick != null)
		{
			onClick(id);
		}
	}

	public void SetEnabled(bool state)
	{
		if (state)
		{
			toggleImage.sprite = enabledSprite;
		}
		else
		{
			toggleImage.sprite = disabledSprite;
		}
	}
}
