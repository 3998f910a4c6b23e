using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using LitJson;

public class Tutorial : SingletonMonoBehaviour<Tutorial>
{
	
	public GameObject tutorialTipPrefab;
	
	private TutorialTip activeTip;
	private GameObject activeHand;
	private GameObject activeAttentionAnimation;
	
	private Cell activeTargetCell;
	
	
	
	private GameObject canvasGo;
	
	// store to restore on complete tutorial (to restore after showing dialog for ense.)
	private List<Image> imagesToRestoreRaycasting = new List<Image>();
	
	protected override void Awake()
	{
		base.Awake();
		OnLevelWasLoaded(0);	// call it manually because we cannot listen to events where observers are initialized in Awake()
	}

	/// <summary>
	/// Looks up the canvas by the "UICanvas" tag (null if none) and drops references that belonged
	/// to the previous scene.
	/// </summary>
	private void OnLevelWasLoaded(int level)
	{
		canvasGo = GameObject.FindWithTag("UICanvas");
		activeTip = null;
		activeHand = null;
		activeAttentionAnimation = null;
		activeTargetCell = null;
		imagesToRestoreRaycasting.Clear();
	}

	public Cell GetActiveTargetCell()
	{
		return activeTargetCell;
	}
	
	
	public TutorialTip GetActiveTip()
	{
		return activeTip;
	}
	
	public void SetActiveTip( TutorialTip tip)
	{
		activeTip = tip;
	}
	
	public void CompleteCurrentTip()
	{
	}
	
	

}
