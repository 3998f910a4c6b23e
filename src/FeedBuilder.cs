/*
 * Lays out the active children of feedRt as a vertical stack and resizes feedRt to hold them. Each
 * active child that has a GridBuilder is rebuilt first and takes the size it returns, so the
 * stacking uses the grid's new height.
 */
using UnityEngine;

public class FeedBuilder : MonoBehaviour
{
    public RectTransform feedRt;
    public bool fitByWidth;

    public void Build()
    {
        Transform firstChild = Utils.GetFirstActiveChild(feedRt);
        // The height starts as the gap above the first active child: a first child at y = -20
        // starts the height at 20, and each child's height is added to it.
        feedRt.sizeDelta = new Vector3(feedRt.sizeDelta.x, -firstChild.localPosition.y);
        float y = firstChild.localPosition.y;
        float maxFeedWidth = 0;
        foreach (RectTransform t in feedRt)
        {
            if (t.gameObject.activeSelf)
            {
                GridBuilder gridBuilder = t.gameObject.GetComponent<GridBuilder>();
                if (gridBuilder != null)
                {
                    var newSizeDelta = gridBuilder.Build();
					t.sizeDelta = newSizeDelta;
                }

                Vector3 position = t.localPosition;
                position.y = y;
                t.localPosition = position;
                // Width grows only when a child plus its symmetric horizontal margins is wider
                // than the current max.
                if (t.sizeDelta.x + 2 * t.anchoredPosition.x > maxFeedWidth)
                    maxFeedWidth = t.sizeDelta.x + 2 * t.anchoredPosition.x;
                feedRt.sizeDelta = new Vector2((fitByWidth ? maxFeedWidth : feedRt.sizeDelta.x), feedRt.sizeDelta.y + t.sizeDelta.y);
                // The next child starts right below this one: from y = -20, a child 100 high moves
                // y to -120.
                y -= t.sizeDelta.y;
            }
        }
    }
}
