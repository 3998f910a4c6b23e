/*
 * Drives a touch scroll view for a Unity UI viewport, moving a child RectTransform "feed" either
 * between equally spaced pages or freely with inertia and an elastic overscroll. LateUpdate reads
 * the first touch each frame. A begin stops all motion and notes whether the touch started inside.
 * Later phases pass deltas through ApplyDeltaCommon, which stores them for velocity estimation and
 * moves the feed once the drag passes a threshold. On release the code either picks a page through
 * GotoPage, once BuildPages has set pageCount, or starts a linearly decaying fling; page, anchor
 * and edge targets all feed RollingUpdate, which eases the feed with SmoothDamp.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Linq;
using System.Collections.Generic;

public class MyFuckingScroll : MonoBehaviour
{
	public enum Layout { Horizontal, Vertical }
	public enum MoveDirection { Unsolved, Vertical, Horizontal }

	/// <summary>
	/// Stays -1 until SetPage or a finished roll assigns it.
	/// </summary>
	int currentPage = -1;
	/// <summary>
	/// Normalized x position of each page, filled by BuildPages; for example, 3 pages give 0, 0.5
	/// and 1.
	/// </summary>
	readonly List<float> pagesNP = new List<float>();
	readonly List<GameObject> pages = new List<GameObject>();
	/// <summary>
	/// Ring of the most recent drag deltas; CalculateVelocity averages over the filled slots on
	/// release.
	/// </summary>
	readonly LinkedList<MovedTouch> lastMovedTouches = new LinkedList<MovedTouch>();
	readonly List<TouchButton> touchButtons = new List<TouchButton>();

	/// <summary>
	/// -1 means not timing; otherwise the seconds the fling has spent beyond the feed's borders.
	/// </summary>
	float tAutoMoveOutOfBorders = -1;

	/// <summary>
	/// Axis locked for the current gesture; Unsolved leaves only the layout restriction in Move.
	/// </summary>
	MoveDirection moveDirection;
	public Layout layout;

	int pageCount;

	RectTransform selfRt;
	public RectTransform feedRt;

	/// <summary>
	/// Elastic overscroll is measured against 35% of the viewport width or 20% of its height,
	/// through IntegrateDelta.
	/// </summary>
	const float maxXOffsetRelation = 0.35f;
	const float maxYOffsetRelation = 0.2f;

	/// <summary>
	/// Distances and velocities below are in millimetres (per second); Awake multiplies them by
	/// Screen.dpi / 25.4 to get pixels, and times are in seconds.
	/// </summary>
	float MoveStartsDistance = 1.5f;

	float AutoMovingOutOfBordersMaxTime = 0.1f;
	float AutoMovingFullDecelerationTime = 1f;
	float AutoMovingStartsMinVelocity = 5f;
	float AutoMovingStopsMinVelocity = 0.3f;
	float AutoMovingMaxVelocity = 400f;
	float AutoMovingStartsWithBoostMaxTouchTime = 0.145f;
	float AutoMovingBoostedStartVelocity = 254f;

	float SwipeMinDistance = 1.7f;
	float SwipeMaxTouchTime = 0.4f;
	float SwipeStartsMinVelocity = 150f;

	/// <summary>
	/// velocityOnUntouch is the release velocity; deceleratedVelocity is the velocity applied each
	/// frame as it decays.
	/// </summary>
	Vector2 deceleratedVelocity = Vector2.zero;
	Vector2 velocityOnUntouch = Vector2.zero;

	/// <summary>
	/// Read only in Awake to size the ring, so changing it later has no effect.
	/// </summary>
	int LastMoveTouchesCount = 2;

	/// <summary>
	/// True when the touch began over two or more enabled instances, so a gesture must pick one
	/// axis before a release may fling.
	/// </summary>
	bool needSolveMoveDirection;

	float tAutoMove;

	class MovedTouch
	{
		public Vector2 deltaPosition;
		public float deltaTime;
		public bool filled;
	}

	public Action<int> onPageWillBeChanged;
	public Action<int> onPageWillBeLeaved;
	public Action onRolled;
	public Action onResetTouchButtons;

	/// <summary>
	/// Needs a GameObject tagged "UICanvas" with a CanvasScaler. The ring nodes are created here,
	/// but currentMovedTouchToFill stays null until ResetLastMovedTouches runs, which Stop does on
	/// every touch begin before any delta is applied.
	/// </summary>
	void Awake()
	{
		selfRt = GetComponent<RectTransform>();
		mainCamera = Camera.main;
		canvasScaler = GameObject.FindWithTag("UICanvas").GetComponent<CanvasScaler>();
		float inchToPixelsCoeff = Screen.dpi / 25.4f;
		MoveStartsDistance *= inchToPixelsCoeff;
		AutoMovingStartsMinVelocity *= inchToPixelsCoeff;
		AutoMovingStopsMinVelocity *= inchToPixelsCoeff;
		AutoMovingMaxVelocity *= inchToPixelsCoeff;
		AutoMovingBoostedStartVelocity *= inchToPixelsCoeff;
		SwipeMinDistance *= inchToPixelsCoeff;
		SwipeStartsMinVelocity *= inchToPixelsCoeff;
		for (int i = 0; i < LastMoveTouchesCount; i++)
			lastMovedTouches.AddLast(new MovedTouch());
	}

	void Start()
	{
		// Converts screen pixels to canvas reference units by height; a 1920 reference height on a
		// 960-pixel screen gives 2.
		referenceResScaleFactor = canvasScaler.referenceResolution.y / Screen.height;
		touchLogWindow = WindowManager.Instance.GetWindow<TouchLogWindow>();
	}

	/// <summary>
	/// Shared by all enabled instances so a touch can count how many scroll views lie under it.
	/// </summary>
	static List<MyFuckingScroll> allMfScrolls = new List<MyFuckingScroll>();

	void OnEnable()
	{
		allMfScrolls.Add(this);
		// Ignores a touch already in progress when enabled; LateUpdate clears this on the first
		// frame with no touches.
		waitForUntouch = true;
	}

	void OnDisable()
	{
		allMfScrolls.Remove(this);
	}

	/// <summary>
	/// Marks every slot empty so the velocity uses only this gesture's deltas, and rewinds the
	/// write pointer.
	/// </summary>
	void ResetLastMovedTouches()
	{
		foreach (MovedTouch mt in lastMovedTouches)
			mt.filled = false;
		currentMovedTouchToFill = lastMovedTouches.First;
	}

	public void Stop()
	{
		ResetMoving();
		ResetLastMovedTouches();
	}

	/// <summary>
	/// Clears drag and fling state and recomputes pageOnTouchBegan from the feed's current
	/// position; that is -1 when no pages were built.
	/// </summary>
	public void ResetMoving()
	{
		velocityOnUntouch = Vector2.zero;
		deceleratedVelocity = Vector2.zero;
		moveDirection = MoveDirection.Unsolved;
		unscaledResultOffset = Vector2.zero;
		pageOnTouchBegan = GetNearestPage();
		wasInMovePhase = false;
		noFeedMoveYet = true;
	}

	void OnGUI()
	{
	}

	/// <summary>
	/// Makes ResetTouchButtons run once per gesture, when the drag first passes MoveStartsDistance.
	/// </summary>
	bool noFeedMoveYet;

	/// <summary>
	/// Accumulates the drag in screen pixels and writes the delta into the ring, overwriting the
	/// oldest slot after a wrap.
	/// </summary>
	void ApplyDeltaCommon(Vector2 touchDelta, float timeDelta)
	{
		unscaledResultOffset += touchDelta;

		currentMovedTouchToFill.Value.deltaPosition = touchDelta;
		currentMovedTouchToFill.Value.deltaTime = timeDelta;
		currentMovedTouchToFill.Value.filled = true;
		currentMovedTouchToFill = currentMovedTouchToFill.NextOrFirst();

		// Solved once, from the larger component of the total drag; ties pick Vertical, so an
		// offset of (3, -5) locks Vertical.
		if (moveDirection == MoveDirection.Unsolved && needSolveMoveDirection && unscaledResultOffset.magnitude >= MoveStartsDistance)
			moveDirection = Mathf.Abs(unscaledResultOffset.x) > Mathf.Abs(unscaledResultOffset.y) ? MoveDirection.Horizontal : MoveDirection.Vertical;

		if (unscaledResultOffset.magnitude >= MoveStartsDistance)
		{
			if (noFeedMoveYet)
			{
				noFeedMoveYet = false;
				ResetTouchButtons();
			}
			// Only this frame's delta moves the feed, so the distance covered before the threshold
			// is never applied.
			Move(touchDelta * referenceResScaleFactor);
		}
	}

	Vector2 prevTouchPosition;
	float prevTouchTimeStamp;

	/// <summary>
	/// Deltas under 0.1 pixels are skipped without updating the timestamp, so their time
	/// accumulates into the next accepted delta. A release with no movement records a zero delta
	/// carrying the elapsed time, lowering the averaged release velocity when the finger held still
	/// before lifting.
	/// </summary>
	void ApplyDelta(Touch touch)
	{
		Vector2 touchDelta = touch.position - prevTouchPosition;
		float timeDelta = Time.realtimeSinceStartup - prevTouchTimeStamp;
		if (touchDelta.magnitude >= 0.1f)
		{
			ApplyDeltaCommon(touchDelta, timeDelta);
			prevTouchPosition = touch.position;
			prevTouchTimeStamp = Time.realtimeSinceStartup;
		}
		else if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
			ApplyDeltaCommon(Vector2.zero, timeDelta);
	}

	/// <summary>
	/// Used only on touch begin; skipped when the touch reports no elapsed time, and records the
	/// frame's Time.deltaTime rather than wall-clock time.
	/// </summary>
	void ApplyDeltaByScaledTime(Touch touch)
	{
		if (touch.deltaTime <= 0)
			return;
		Vector2 touchDelta = FixTouchDelta(touch);
		ApplyDeltaCommon(touchDelta, Time.deltaTime);
		prevTouchPosition = touch.position;
		prevTouchTimeStamp = Time.realtimeSinceStartup;
	}

	void StandaloneScrollingUpdate()
	{
	}

	bool isRolling = false;
	float rollingVelocity = 0;
	float targetFeedPos = 0;
	/// <summary>
	/// Smooth time in seconds passed to SmoothDamp.
	/// </summary>
	float rollingTime = 0.12f;
	int targetPage = -1;
	int pageOnTouchBegan = -1;

	/// <summary>
	/// Eases only the layout axis; within npEpsilon of the target it snaps there, ends the roll,
	/// commits targetPage to currentPage and raises onRolled.
	/// </summary>
	void RollingUpdate()
	{
		if (IsRolling)
		{
			Vector2 feedPos = feedRt.anchoredPosition;

			bool finished = false;
			if (layout == Layout.Horizontal)
			{
				feedPos.x = Mathf.SmoothDamp(feedPos.x, targetFeedPos, ref rollingVelocity, rollingTime);
				finished = feedPos.x >= (targetFeedPos - npEpsilon) && feedPos.x <= (targetFeedPos + npEpsilon);
				if (finished)
					feedPos.x = targetFeedPos;
			}
			else if (layout == Layout.Vertical)
			{
				feedPos.y = Mathf.SmoothDamp(feedPos.y, targetFeedPos, ref rollingVelocity, rollingTime);
				finished = feedPos.y >= (targetFeedPos - npEpsilon) && feedPos.y <= (targetFeedPos + npEpsilon);
				if (finished)
					feedPos.y = targetFeedPos;
			}
			feedRt.anchoredPosition = feedPos;

			if (finished)
			{
				isRolling = false;
				currentPage = targetPage;
				targetPage = -1;

				if (onRolled != null)
					onRolled();
			}
		}
	}

	bool waitForUntouch = false;

	TouchLogWindow touchLogWindow;
	CanvasScaler canvasScaler;

	/// <summary>
	/// Rolling runs before touch handling, so a touch beginning this frame cancels a roll only
	/// after that roll's step for the frame.
	/// </summary>
	void LateUpdate()
	{
		StandaloneScrollingUpdate();
		RollingUpdate();
		if (Input.touchCount > 0)
		{
			if (!waitForUntouch)
			{
				Touch touch = Input.GetTouch(0);

				if (touch.phase == TouchPhase.Began)
				{
					Stop();
					isRolling = false;
					touchBeganInside = RectTransformUtility.RectangleContainsScreenPoint(selfRt, touch.position, mainCamera);
					ApplyDeltaByScaledTime(touch);

					prevTouchPosition = touch.position;
					prevTouchTimeStamp = Time.realtimeSinceStartup;

					touchBeganTimeStamp = Time.realtimeSinceStartup;
					// Counts every enabled instance whose rect contains the touch point; two or
					// more means they overlap and the drag must lock an axis.
					int mfScrollRaycastTargetsCount = allMfScrolls.Count(scr => RectTransformUtility.RectangleContainsScreenPoint(scr.selfRt, touch.position, mainCamera));
					needSolveMoveDirection = mfScrollRaycastTargetsCount >= 2;
				}
				else if (touchBeganInside)
				{
					if (touch.phase == TouchPhase.Moved)
						ApplyDelta(touch);
					else if (touch.phase == TouchPhase.Stationary)
						ApplyDelta(touch);
					else if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
					{
						ApplyDelta(touch);

						float touchTime = Time.realtimeSinceStartup - touchBeganTimeStamp;
						Vector2 velocity = CalculateVelocity();

						if (pageCount > 0)
						{
							// A swipe needs either a quick drag (under 0.4 s and over 1.7 mm
							// horizontally) or a horizontal release speed of at least 150 mm/s,
							// and no vertical lock.
							bool swipeMinDistanceReached = touchTime < SwipeMaxTouchTime && Mathf.Abs(unscaledResultOffset.x) > SwipeMinDistance;
							bool swipeMinStartVelocityReached = Mathf.Abs(velocity.x) >= SwipeStartsMinVelocity;
							bool isSwipe = (swipeMinDistanceReached || swipeMinStartVelocityReached) && (moveDirection == MoveDirection.Unsolved || moveDirection == MoveDirection.Horizontal);

							if (isSwipe)
							{
								rollingVelocity = velocity.x * referenceResScaleFactor;
								// A finger moving left gives negative x and advances to the next
								// page index. At the first or last page, or when no direction
								// holds, it falls back to the nearest page.
								bool swipeToRight = swipeMinDistanceReached ? unscaledResultOffset.x < 0 : velocity.x < 0;
								bool swipeToLeft = swipeMinDistanceReached ? unscaledResultOffset.x > 0 : velocity.x > 0;
								if (swipeToRight && pageOnTouchBegan + 1 < pageCount)
									GotoPage(pageOnTouchBegan + 1, rollingVelocity);
								else if (swipeToLeft && pageOnTouchBegan - 1 >= 0)
									GotoPage(pageOnTouchBegan - 1, rollingVelocity);
								else
									GotoPage(GetNearestPage());
							}
							else
								GotoPage(GetNearestPage());
						}
						else
						{
							// In free mode a release past an edge rolls back to it instead of
							// flinging.
							bool isHittedEdge = TryGotoNearestEdge();
							if (!isHittedEdge)
							{
								touchLogWindow.AddAfterStats(String.Empty);
								touchLogWindow.AddAfterStats("Scroll");
								touchLogWindow.AddAfterStats(touchLogWindow.FormatVector("calcVelocity before", velocity));
								// With overlapping scroll views and no locked axis, no fling
								// starts.
								if (moveDirection == MoveDirection.Unsolved && needSolveMoveDirection)
								{
									velocityOnUntouch = Vector2.zero;
									touchLogWindow.AddAfterStats("moveDir needed && unsolved");
								}
								else
									velocityOnUntouch = velocity;
								// Dead zone, then cap; at 254 dpi (10 px/mm) components up to 50
								// px/s are dropped and the rest clamped to ±4000 px/s.
								if (Mathf.Abs(velocityOnUntouch.x) <= AutoMovingStartsMinVelocity)
								{
									velocityOnUntouch.x = 0;
									touchLogWindow.AddAfterStats("Abs(x) < AutoMovingStartsMinVelocity");
								}
								if (Mathf.Abs(velocityOnUntouch.y) <= AutoMovingStartsMinVelocity)
								{
									velocityOnUntouch.y = 0;
									touchLogWindow.AddAfterStats("Abs(y) < AutoMovingStartsMinVelocity");
								}
								velocityOnUntouch.x = Mathf.Clamp(velocityOnUntouch.x, -AutoMovingMaxVelocity, AutoMovingMaxVelocity);
								velocityOnUntouch.y = Mathf.Clamp(velocityOnUntouch.y, -AutoMovingMaxVelocity, AutoMovingMaxVelocity);

								deceleratedVelocity = velocityOnUntouch;
								tAutoMoveOutOfBorders = -1;
								tAutoMove = 0.0001f;
								touchLogWindow.AddAfterStats(touchLogWindow.FormatVector("calcVelocity after", velocityOnUntouch));
							}
						}
					}
				}
			}
		}
		else
		{
			waitForUntouch = false;
			if (pageCount == 0 && deceleratedVelocity.magnitude >= AutoMovingStopsMinVelocity)
			{
				Move(deceleratedVelocity * referenceResScaleFactor * Time.deltaTime);
				// Linear decay over AutoMovingFullDecelerationTime; at 0.25 s the velocity is 75%
				// of the release velocity, and it stops at the coefficient's 0 or below
				// AutoMovingStopsMinVelocity.
				float deceleratingCoef = 1 - Mathf.InverseLerp(0, AutoMovingFullDecelerationTime, tAutoMove);
				deceleratedVelocity = velocityOnUntouch * deceleratingCoef;
				tAutoMove += Time.deltaTime;

				// The timer starts the first frame the feed is seen outside and keeps counting
				// even if it returns. After 0.1 s it rolls to the nearest edge, which ends the
				// fling through ResetMoving, but only if the feed is then outside.
				if (tAutoMoveOutOfBorders < 0)
					tAutoMoveOutOfBorders = IsOutOfBorders() ? 0.0001f : -1f;
				else
				{
					tAutoMoveOutOfBorders += Time.deltaTime;
					if (tAutoMoveOutOfBorders > AutoMovingOutOfBordersMaxTime)
					{
						TryGotoNearestEdge();
						tAutoMoveOutOfBorders = -1;
					}
				}
			}
		}
	}

	/// <summary>
	/// Zeroes the cross axis for both the layout and a locked direction, so a vertical lock freezes
	/// a horizontal layout entirely.
	/// </summary>
	void Move(Vector2 delta, bool smooth = true)
	{
		if (moveDirection == MoveDirection.Horizontal || layout == Layout.Horizontal)
			delta.y = 0;
		if (moveDirection == MoveDirection.Vertical || layout == Layout.Vertical)
			delta.x = 0;

		const float eps = 0.001f;
		// Skips deltas with squared length up to 0.001.
		if (delta.sqrMagnitude > eps)
		{
			Vector2 pos = feedRt.anchoredPosition;

			// The default elastic path allows overscroll; the non-elastic path clamps hard to the
			// borders.
			if (smooth)
				pos = AddDeltaIntegrally(pos, delta);
			else
			{
				pos += delta;
				pos = Clamp(pos);
			}

			feedRt.anchoredPosition = pos;
		}
    }

	/// <summary>
	/// Rescales the touch's own delta to the frame time; a touch deltaTime of 0.02 s with a 0.016 s
	/// frame gives 0.8. A NaN or infinite ratio falls back to 1.
	/// </summary>
	public Vector2 FixTouchDelta(Touch touch)
	{
		float dt = Time.deltaTime / touch.deltaTime;
		if (float.IsNaN(dt) || float.IsInfinity(dt))
			dt = 1;
		return touch.deltaPosition * dt;
	}

	public int CurrentPage { get { return currentPage; } }

	/// <summary>
	/// The feed's x runs from MinX up to 0; a 1080-wide viewport and 3240-wide feed give -2160, and
	/// a feed narrower than the viewport gives 0.
	/// </summary>
	public float MinX
	{
		get
		{
			float minX = selfRt.rect.width - feedRt.sizeDelta.x;
			return minX <= 0 ? minX : 0;
		}
	}

	/// <summary>
	/// The feed's y runs from 0 up to MaxY, with both local scales applied; never negative.
	/// </summary>
	public float MaxY
	{
		get
		{
			float maxY = feedRt.sizeDelta.y * feedRt.localScale.y - selfRt.rect.height * selfRt.localScale.y;
			return maxY >= 0 ? maxY : 0;
		}
	}

	Vector2 Clamp(Vector2 vec)
	{
		if (layout == Layout.Horizontal)
			vec.x = Mathf.Clamp(vec.x, MinX, 0);
		if (layout == Layout.Vertical)
			vec.y = Mathf.Clamp(vec.y, 0, MaxY);
		return vec;
	}

    /// <summary>
    /// Only when the feed is already past an edge and moving further out is the delta replaced by
    /// the integrated resistance. A delta that crosses an edge from inside is applied in full, and
    /// moving back in is never damped.
    /// </summary>
    Vector2 AddDeltaIntegrally(Vector2 pos, Vector2 delta)
    {
        float maxXOffset = selfRt.rect.width * maxXOffsetRelation;
        float maxYOffset = selfRt.rect.height * maxYOffsetRelation;

        if (layout == Layout.Horizontal)
        {
            float pointToZero = 0;
            if (pos.x <= MinX && delta.x < 0)
            {
                pointToZero = pos.x - MinX;
                delta.x = -IntegrateDelta(pointToZero, pointToZero + delta.x, maxXOffset);
            }
            else if (pos.x >= 0 && delta.x > 0)
            {
                pointToZero = pos.x;
                delta.x = IntegrateDelta(pointToZero, pointToZero + delta.x, maxXOffset);
            }
        }

        if (layout == Layout.Vertical)
        {
            float pointToZero = 0;
            if (pos.y <= 0 && delta.y < 0)
            {
                pointToZero = pos.y;
                delta.y = -IntegrateDelta(pointToZero, pointToZero + delta.y, maxYOffset);
            }
            else if (pos.y >= MaxY && delta.y > 0)
            {
                pointToZero = pos.y - MaxY;
                delta.y = IntegrateDelta(pointToZero, pointToZero + delta.y, maxYOffset);
            }
        }

        pos += delta;

        return pos;
    }

    const float npEpsilon = 0.9f;

    /// <summary>
    /// Integrates the resistance (1 - x/c)^2 from |a| to |b|, F(x) = x - x²/c + x³/(3c²), with both
    /// clamped to [0, c], so total overscroll tends to c/3. With c = 300, a drag of 30 from the
    /// edge moves 27.1. The result is non-negative, and callers restore the sign.
    /// </summary>
    float IntegrateDelta(float a, float b, float c)
    {
        a = Mathf.Abs(a);
        b = Mathf.Abs(b);
        a = Mathf.Clamp(a, 0, c);
        b = Mathf.Clamp(b, 0, c);
        float res = -(a * a * a) / (3 * c * c) + (a * a) / c - a + (b * b * b) / (3 * c * c) - (b * b) / c + b;
        return res;
    }

    /// <summary>
    /// Total distance over total time of the filled slots; deltas of 10 and 14 px over 0.016 s each
    /// give 750 px/s. Zero when no time was recorded.
    /// </summary>
    Vector2 CalculateVelocity()
    {
		Vector2 vecVel = Vector2.zero;
		float deltaTime = 0f;

		foreach (MovedTouch mt in lastMovedTouches)
		{
			if (mt.filled)
			{
				vecVel += mt.deltaPosition;
				deltaTime += mt.deltaTime;
			}
		}

		Vector2 velocity = Vector2.zero;
		if (deltaTime > 0)
			velocity = vecVel / deltaTime;

		return velocity;
    }

	/// <summary>
	/// x is inverted: feed x 0 maps to 0 and MinX maps to 1; y maps 0..MaxY to 0..1.
	/// </summary>
	public Vector2 NormalizedPosition
	{
		get
		{
			Vector3 feedAnchoredPos = feedRt.anchoredPosition;
			Vector2 result = Vector2.zero;
			result.x = 1 - Mathf.InverseLerp(MinX, 0, feedAnchoredPos.x);
			result.y = Mathf.InverseLerp(0, MaxY, feedAnchoredPos.y);
			return result;
		}
		set
		{
			Vector3 feedPos = feedRt.anchoredPosition;
			feedPos.x = Mathf.Lerp(MinX, 0, 1 - value.x);
			feedPos.y = Mathf.Lerp(0, MaxY, value.y);
			feedRt.anchoredPosition = feedPos;
		}
	}

	/// <summary>
	/// Compares against pagesNP on the layout axis; ties go to the later page because of &lt;=, and
	/// with no pages the result is -1.
	/// </summary>
	public int GetNearestPage()
	{
		float pos = 0;
		Vector2 normalizedPos = NormalizedPosition;

		if (layout == Layout.Horizontal)
			pos = normalizedPos.x;
		else if (layout == Layout.Vertical)
			pos = normalizedPos.y;

		float minDistance = float.MaxValue;
		int resultPage = -1;
		for (int i = 0; i < pagesNP.Count; i++)
		{
			float distance = Mathf.Abs(pos - pagesNP[i]);
			if (distance <= minDistance)
			{
				minDistance = distance;
				resultPage = i;
			}
		}
		return resultPage;
	}

	public void GotoPage(int newTargetPage)
	{
		GotoPage(newTargetPage, 0);
	}

	/// <summary>
	/// The sound compares against the pending target during a roll, otherwise against currentPage.
	/// When retargeting mid-roll, the old target becomes currentPage first, so onPageWillBeLeaved
	/// reports it. The target is always computed on the horizontal axis.
	/// </summary>
	public void GotoPage(int newTargetPage, float startVelocity)
	{
		if (targetPage == -1 ? newTargetPage > currentPage : newTargetPage > targetPage)
			SingletonMonoBehaviour<Audio.AudioService>.Instance.Play("screans_swipe_right");
		if (targetPage == -1 ? newTargetPage < currentPage : newTargetPage < targetPage)
			SingletonMonoBehaviour<Audio.AudioService>.Instance.Play("screans_swipe_left");
		
		ResetMoving();
		rollingVelocity = startVelocity;
		targetFeedPos = Mathf.Lerp(MinX, 0, 1 - pagesNP[newTargetPage]);
		if (targetPage != -1)
			currentPage = targetPage;
		targetPage = newTargetPage; 

		if (newTargetPage != currentPage)
		{
			if (onPageWillBeChanged != null)
				onPageWillBeChanged(newTargetPage);
			if (onPageWillBeLeaved != null)
				onPageWillBeLeaved(currentPage);
		}

		isRolling = true;
	}

	public bool IsRolling
	{
		get { return isRolling; }
	}

	/// <summary>
	/// Jumps without rolling: callbacks fire first, then only the x normalized position changes.
	/// </summary>
	public void SetPage(int targetPage)
	{
		if (currentPage != targetPage)
		{
			if (onPageWillBeChanged != null)
				onPageWillBeChanged(targetPage);
			if (onPageWillBeLeaved != null)
				onPageWillBeLeaved(currentPage);
		}
	
		Vector2 normPos = NormalizedPosition;
		normPos.x = pagesNP[targetPage];
		NormalizedPosition = normPos;
		currentPage = targetPage;
	}

	/// <summary>
	/// Moves the feed so the anchor's pivot, expressed in feed space, lines up with the feed's zero
	/// position. Vertical layouts use the absolute y, and both axes are clamped to the scroll range
	/// before rolling.
	/// </summary>
	public void GotoAnchor(RectTransform anchor)
	{
		Vector3 pos = feedRt.InverseTransformPoint(anchor.TransformPoint(Vector2.zero));
		if (layout == Layout.Horizontal)
		{
			targetFeedPos = Mathf.Clamp(-pos.x, MinX, 0);
		}
		else if (layout == Layout.Vertical)
			targetFeedPos = Mathf.Clamp(Mathf.Abs(pos.y), 0, MaxY);

		ResetMoving();
		rollingVelocity = 0;
		isRolling = true;
	}

	/// <summary>
	/// np 0 targets the start and 1 the end, with the same mapping as the NormalizedPosition
	/// setter.
	/// </summary>
	public void GotoNp(float np)
	{
		if (layout == Layout.Horizontal)
			targetFeedPos = Mathf.Lerp(MinX, 0, 1 - np);
		else if (layout == Layout.Vertical)
			targetFeedPos = Mathf.Lerp(0, MaxY, np);

		ResetMoving();
		rollingVelocity = 0;
		isRolling = true;
	}

	public void GotoStart()
	{
		GotoNp(0);
	}

	public void GotoEnd()
	{
		GotoNp(1);
	}

	/// <summary>
	/// Returns false and leaves all state untouched when the feed is inside its range.
	/// </summary>
	public bool TryGotoNearestEdge()
	{
		Vector3 feedPos = feedRt.anchoredPosition;

		bool isEdgeGot = false;
		if (layout == Layout.Horizontal)
		{
			if (feedPos.x < MinX)
			{
				targetFeedPos = MinX;
				isEdgeGot = true;
			}
			else if (feedPos.x > 0)
			{
				targetFeedPos = 0;
				isEdgeGot = true;
			}
		}
		else if (layout == Layout.Vertical)
		{
			if (feedPos.y < 0)
			{
				targetFeedPos = 0;
				isEdgeGot = true;
			}
			else if (feedPos.y > MaxY)
			{
				targetFeedPos = MaxY;
				isEdgeGot = true;
			}
		}

		if (isEdgeGot)
		{
			ResetMoving();
			rollingVelocity = 0;
			isRolling = true;
		}

		return isEdgeGot;
	}

	public bool IsOutOfBorders()
	{
		Vector3 feedPos = feedRt.anchoredPosition;
		bool result =
			(layout == Layout.Horizontal && (feedPos.x < MinX || feedPos.x > 0)) ||
			(layout == Layout.Vertical && (feedPos.y < 0 || feedPos.y > MaxY));
		return result;
	}

	/// <summary>
	/// Sizes every child to the viewport and lays them out left to right. A page narrower than 0.75
	/// × the reference height gets a trailing gap, except the last page. With a 1920 reference
	/// height and a 1080-wide page, the gap is 360 and the stride 1440. Because the last page has
	/// no gap, MinX equals -(n-1) × stride, so the equal pagesNP spacing lands exactly on each
	/// page.
	/// </summary>
	public void BuildPages(int activePage)
	{
	    pageCount = feedRt.childCount;
	    float xPos = 0;

	    feedRt.sizeDelta = new Vector2(0, feedRt.sizeDelta.y);

		pages.Clear();
		for (int i = 0; i < feedRt.childCount; i++)
		{
			pages.Add(feedRt.GetChild(i).gameObject);
			RectTransform pageRT = feedRt.GetChild(i) as RectTransform;
			pageRT.sizeDelta = new Vector2(selfRt.rect.width, selfRt.rect.height);

			float cutoutMargin = canvasScaler.referenceResolution.y * 0.75f;
			float widthDiff = cutoutMargin - pageRT.sizeDelta.x;
			if (widthDiff < 0 || i == feedRt.childCount-1)
				widthDiff = 0;
			Vector2 newPos = pageRT.localPosition;
			newPos.x = xPos;
			pageRT.localPosition = newPos;
			feedRt.sizeDelta = new Vector2(feedRt.sizeDelta.x + pageRT.sizeDelta.x + widthDiff, feedRt.sizeDelta.y);
			xPos += pageRT.sizeDelta.x + widthDiff;
		}

		pagesNP.Clear();
		// For example, 4 pages give 0, 1/3, 2/3 and 1; a single page gets 0.
		float pageLenNP = pageCount > 1 ? 1 / (float)(pageCount - 1) : 0;
		for (int i = 0; i < pageCount; i++)
		{
			float pageNp = pageLenNP * i;
			pagesNP.Add(pageNp);
		}

		SetPage(activePage);
	}

	public void RegisterTouchButton(TouchButton tb)
	{
		if (tb != null && !touchButtons.Contains(tb))
			touchButtons.Add(tb);
	}

	public void CollectTouchButtons()
	{
		// Unlike RegisterTouchButton, adds each TouchButton found without checking for duplicates.
		Utils.DoIterate(gameObject, go =>
		{
			TouchButton tb = go.GetComponent<TouchButton>();
			if (tb != null)
				touchButtons.Add(tb);
		});
	}

	/// <summary>
	/// Raises onResetTouchButtons, then resets only the buttons currently pressed; null entries are
	/// skipped.
	/// </summary>
	public void ResetTouchButtons()
	{
		if (onResetTouchButtons != null)
			onResetTouchButtons();
		if (touchButtons != null)
		{
			for (int i = 0; i < touchButtons.Count; i++)
			{
				if (touchButtons[i] != null && touchButtons[i].IsPressed)
					touchButtons[i].ResetState();
			}
		}
	}

	/// <summary>
	/// Total drag since the gesture began, in screen pixels; swipe and direction checks read it.
	/// </summary>
	Vector2 unscaledResultOffset;
	Camera mainCamera;
	LinkedListNode<MovedTouch> currentMovedTouchToFill;
	float referenceResScaleFactor;
	bool wasInMovePhase = false;
	float touchBeganTimeStamp;
	bool touchBeganInside;
}
