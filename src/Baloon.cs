/*
 * Speech-balloon UI that shows one kind of content: a tick or watch icon, a text message, or an
 * animated emoji. A setter (SetMovePerformedInfo, SetEmojiIcon, SetMessage,
 * SetMessageKeyAndLocalize) stores the content and picks contentType. Show then starts the
 * matching configure coroutine, which switches children on or off, sizes the panel with one forced
 * layout rebuild, moves it inside the bounds, waits the optional delay at zero alpha, and fires
 * the "Open" trigger. LateUpdate keeps the panel inside the bounds until the hide coroutine resets
 * contentType to Undefined and deactivates the object, so a setter must run again before the next
 * Show.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.EventSystems;

/// <summary>
/// Selects which configure coroutine Show runs; with Undefined, Show only activates the object and
/// starts nothing.
/// </summary>
public enum BaloonContentType
{
	Undefined,
	Icon,
	Text,
	Emoji
}

/// <summary>
/// A baloon can be located anywhere inside a canvasified hierachy, 
/// and will display any of the following:
/// - a clock
/// - a tick
/// - a text
/// - an emoji
/// It does all the checking and positionning magic to make sure it doesn't exit viewport.
/// </summary>
public class Baloon: MonoBehaviour
{
	public Image tick;
	public Image watch;
	public Text message;
	public Localizator messageLocalizator;
	/// <summary>
	/// In Icon mode, true shows the tick and false shows the watch.
	/// </summary>
	private bool movePerformed;
	/// <summary>
	/// When set, CorrectPosition flips the balloon vertically by its Y scale instead of shifting it
	/// back inside the top or bottom edge.
	/// </summary>
	private bool needsFlip;
	/// <summary>
	/// When set, the text path always fits the panel to the message's preferred width, whatever the
	/// text length.
	/// </summary>
	private bool manualWrap;
	public CanvasGroup canvasGroup;
	public VerticalLayoutGroup vlgroup;
	public ContentSizeFitter csFitter;
	public RectTransform panelRt;
	public RectTransform panelTrueShapeRt;
	/// <summary>
	/// Width of the message rect as laid out in the prefab; it is both the wrap threshold and the
	/// panel width restored before each text layout.
	/// </summary>
	private float initialMessageWidth;


	/// <summary>
	/// Show stops both pending coroutines, so a delayed hide started earlier cannot deactivate a
	/// balloon that was just shown again.
	/// </summary>
	Coroutine activeConfigureCoroutine;
	Coroutine activeHideCoroutine;
	/// <summary>
	/// UI root whose rect the balloon must stay inside; it may be null until one of the UI
	/// singletons exists.
	/// </summary>
	Transform boundsTransform;
	BaloonContentType contentType;

	public BaloonContentType ContentType
	{
		get
		{
			return contentType;
		}
		set
		{
			contentType = value;
		}
	}

	void Awake()
	{
		// Read before any fitter has resized the message, so it keeps the authored width.
		initialMessageWidth = message.GetComponent<RectTransform>().rect.width;
		// Default content is the watch icon.
		SetMovePerformedInfo(false);
		SetBoundsTransform();
	}

	void SetBoundsTransform()
	{
		// BattleUI wins over MetaGameUI; if neither exists the field stays null and
		// CorrectPosition tries again later.
		if( BattleUI.DoesInstanceExist())
		{
			boundsTransform = BattleUI.Instance.gameObject.transform;
		}
		else if( MetaGameUI.DoesInstanceExist())
		{	
			boundsTransform = MetaGameUI.Instance.gameObject.transform;
		}

	}

	/// <summary>
	/// Any delay of 0 or below, including the default -1, shows the balloon without waiting.
	/// </summary>
	public void Show(float delay = -1)
	{
		gameObject.SetActive(true);
		if (activeConfigureCoroutine != null) StopCoroutine(activeConfigureCoroutine);
		if (activeHideCoroutine != null) StopCoroutine(activeHideCoroutine);
		if (contentType == BaloonContentType.Icon)
		{
			activeConfigureCoroutine = StartCoroutine(ConfigureBaloonForIconAndShow(delay));
		}
		else if(contentType == BaloonContentType.Text)
		{
			activeConfigureCoroutine = StartCoroutine(ConfigureBaloonForTextAndShow(delay));
		}
		else if( contentType == BaloonContentType.Emoji)
		{
			activeConfigureCoroutine = StartCoroutine(ConfigureBaloonForEmojiAndShow(delay));
		}
	}

	public  Animator emojiAnimator;
	public int emojiId;

	public IEnumerator ConfigureBaloonForEmojiAndShow(float delay)
	{
		tick.gameObject.SetActive(false);
		watch.gameObject.SetActive(false);
		message.gameObject.SetActive(false);
		emojiAnimator.gameObject.SetActive(true);

		// Ids 7 to 10 each pick one animator trigger, and any other id falls back to "Laugh"; for
		// example, emojiId 9 plays "Cry".
		switch (emojiId) {
		case 7:
			emojiAnimator.SetTrigger ("Laugh");
			break;
		case 8:
			emojiAnimator.SetTrigger ("Angry");
				
			break;
		case 9:
			emojiAnimator.SetTrigger ("Cry");
				
			break;
		case 10:
			emojiAnimator.SetTrigger ("Surprised");

			break;
		default: 
			emojiAnimator.SetTrigger ("Laugh");
			break;
		}
						
		csFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
		//
		vlgroup.enabled = true;
		csFitter.enabled = true;
		//
		LayoutRebuilder.ForceRebuildLayoutImmediate(panelRt);
		//
		vlgroup.enabled = false; 
		csFitter.enabled = false;
		//
		positionMustBeCorrected = true;
		CorrectPosition();
		//
		canvasGroup.alpha = 0.0f;
		if (delay > 0)
		{
			yield return new WaitForSeconds(delay);
		}
		canvasGroup.alpha = 1.0f;
		//
		GetComponent<Animator>().SetTrigger("Open");

	}

	public void Hide(float delay = -1)
	{
		// Only started on an active object, because Unity cannot start a coroutine on an inactive
		// GameObject.
		if (gameObject.activeSelf)
		{
			activeHideCoroutine = StartCoroutine(PrepareForHide(delay));
		}
	}

	public void SetMovePerformedInfo( bool movePerformed = true)
	{
		this.movePerformed = movePerformed;
		contentType = BaloonContentType.Icon;
	}

	public void SetEmojiIcon( int iconId)
	{
		this.emojiId = iconId;
		contentType = BaloonContentType.Emoji;
	}



	public void SetMessage( string msg, bool needsFlip = false, bool manualWrap = false)
	{
		message.text = msg;
		this.needsFlip = needsFlip;
		this.manualWrap = manualWrap;
		contentType = BaloonContentType.Text;
	}
	
	public void SetMessageKeyAndLocalize( string messageKey, bool needsFlip = false, bool manualWrap = false)
	{
		messageLocalizator.key = messageKey;
		messageLocalizator.Localize();
		this.needsFlip = needsFlip;
		this.manualWrap = manualWrap;
		contentType = BaloonContentType.Text;

	}
	
	public bool IsVisible
	{
		get
		{
			return gameObject.activeSelf;
		}
	}

	public IEnumerator ConfigureBaloonForIconAndShow(float delay)
	{
		tick.gameObject.SetActive(movePerformed);
		watch.gameObject.SetActive(!movePerformed);
		message.gameObject.SetActive(false);
		if (emojiAnimator != null)
			emojiAnimator.gameObject.SetActive (false);
		//
		csFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
		//
		vlgroup.enabled = true;
		csFitter.enabled = true;
		//
		LayoutRebuilder.ForceRebuildLayoutImmediate(panelRt);
		//
		vlgroup.enabled = false; 
		csFitter.enabled = false;
		//
		positionMustBeCorrected = true;
		CorrectPosition();
		//
		canvasGroup.alpha = 0.0f;
		if (delay > 0)
		{
			yield return new WaitForSeconds(delay);
		}
		canvasGroup.alpha = 1.0f;
		//
		GetComponent<Animator>().SetTrigger("Open");
	}

	public IEnumerator ConfigureBaloonForTextAndShow(float delay)
	{
		tick.gameObject.SetActive(false);
		watch.gameObject.SetActive(false);
		message.gameObject.SetActive(true);
		if (emojiAnimator != null)
			emojiAnimator.gameObject.SetActive (false);
		// Short text, or manualWrap, shrinks the panel to the text; longer text keeps the initial
		// width and wraps. Example with initialMessageWidth 300: preferredWidth 180 fits to about
		// 180, while preferredWidth 500 stays 300 wide and wraps onto more lines.
		if (manualWrap)
		{
			csFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
		}
		else 
		{
			if (message.preferredWidth < initialMessageWidth)
			{
				csFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
			}
			else
			{
				csFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
			}
		}
		// Restoring the initial width first stops the previous message's fitted width from
		// carrying over when the fit is Unconstrained.
		var cli = panelRt.sizeDelta;
		cli.x = initialMessageWidth;
		panelRt.sizeDelta = cli;
		//
		vlgroup.enabled = true;
		csFitter.enabled = true;
		//
		LayoutRebuilder.ForceRebuildLayoutImmediate(panelRt);
		//
		vlgroup.enabled = false; 
		csFitter.enabled = false;
		//
		positionMustBeCorrected = true;
		CorrectPosition();
		//
		canvasGroup.alpha = 0.0f;
		if (delay > 0)
		{
			yield return new WaitForSeconds(delay);
		}
		canvasGroup.alpha = 1.0f;
		//
		GetComponent<Animator>().SetTrigger("Open");
	}


	
	public IEnumerator PrepareForHide(float delay)
	{
		if (delay > 0)
		{
			yield return new WaitForSeconds(delay);
		}
		// Undefined makes the next Show a no-op until a setter picks the content again.
		contentType = BaloonContentType.Undefined;
		positionMustBeCorrected = false;
		gameObject.SetActive(false);
	}
	

	bool positionMustBeCorrected;
	// keep the baloon inside the bounds
	void LateUpdate()
	{
		if (positionMustBeCorrected)
		{
			CorrectPosition();
		}
	}
	
	/// <summary>
	/// Works in boundsTransform space and assumes its rect is centred on its origin, so the limits
	/// are plus and minus half its width and height.
	/// </summary>
	void CorrectPosition()
	{
		// Horizontal offset is reset to zero each call so corrections restart from the centre
		// instead of adding up frame after frame.
		var lpos = panelRt.localPosition;
		lpos.x = 0;
		panelRt.localPosition = lpos;
		Vector3[] buggyPanelWorldCorners = new Vector3[4];
		
		if (boundsTransform == null)
		{
			SetBoundsTransform();
			if (boundsTransform == null)
				return;
		}
	

		// Feth the panel's bounds in Canvas space.
		var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(boundsTransform, panelTrueShapeRt);
		var minX = bounds.min.x;
		var maxX = bounds.max.x;
		var minY = bounds.min.y;
		var maxY = bounds.max.y;
		// Example: bounds width 1080 gives halfWidth 540; a panel whose right edge sits at 600 is
		// moved 60 to the left.
		var halfWidth = (boundsTransform as RectTransform).rect.width * 0.5f;
		var halfHeight = (boundsTransform as RectTransform).rect.height * 0.5f;
		
		if (bounds.min.x < -halfWidth)
		{
			var deltaX = -halfWidth - bounds.min.x;
			panelRt.localPosition += new Vector3(deltaX, 0, 0);
		}
		if (bounds.max.x > halfWidth)
		{
			var deltaX = bounds.max.x - halfWidth;
			panelRt.localPosition -= new Vector3(deltaX, 0, 0);
		}

		if (needsFlip)
		{
			// Crossing the bottom makes the Y scale positive, and crossing the top negates it. The
			// message receives the same scale, which cancels the flip for the text when the
			// message sits under this transform.
			if (minY < -halfHeight)
			{
				transform.localScale = new Vector3(transform.localScale.x, Mathf.Abs(transform.localScale.y), transform.localScale.z);
				message.transform.localScale = transform.localScale;
			}
			if (maxY > halfHeight)
			{
				transform.localScale = new Vector3(transform.localScale.x, transform.localScale.y * -1f, transform.localScale.z);
				message.transform.localScale = transform.localScale;
			}
		}
		else 
		{
			if (bounds.min.y < -halfHeight)
			{
				var deltaY = -halfHeight - bounds.min.y;
				panelRt.localPosition += new Vector3(0, deltaY, 0);
			}
			if (bounds.max.y > halfHeight)
			{
				var deltaY = bounds.max.y - halfHeight;
				panelRt.localPosition -= new Vector3(0, deltaY, 0);
			}
		}
	}
}
