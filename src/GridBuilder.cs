/*
 * Arranges the active children of this RectTransform into a grid of fixed-size cells with top,
 * bottom and side padding. It sizes the RectTransform to fit and returns that size for FeedBuilder
 * to stack. Cells fill row by row, or column by column when verticalPositioning is set. Clear
 * removes all children.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class GridBuilder : MonoBehaviour 
{
    public float top;
    public float bottom;
    public float side;
    public Vector2 cellSpacing;
    public Vector2 cellSize;
    public int colCount;
    public bool verticalPositioning;

    public Vector2 Build()
    {
        RectTransform rt = GetComponent<RectTransform>();
        rt.pivot.Set(0.5f, 1f);
        int childCount = Utils.GetActiveChildCount(rt);
        // rowCount takes the per-line cell count from the colCount field, and the local colCount
        // is the number of lines, rounded up: 7 cells with a field value of 3 give 3 lines.
        int rowCount = this.colCount;
        int colCount = childCount / this.colCount + (childCount % this.colCount == 0 ? 0 : 1);
        // Spacing sits only between cells: 3 cells of 100 with spacing 10 span 3 * 110 - 10 = 320,
        // and side is added on both edges.
        float width = rowCount * (cellSize.x + cellSpacing.x) - cellSpacing.x;
        float height = colCount * (cellSize.y + cellSpacing.y) - cellSpacing.y;
        Vector2 size = Vector2.zero;
		size.Set(2 * side + width, top + height + bottom);
		rt.sizeDelta = size;
        List<RectTransform> cellsList = new List<RectTransform>();
        for (int j = 0; j < rt.childCount; ++j)
        {
			var tr = rt.GetChild(j) as RectTransform;
            if (tr.gameObject.activeSelf)
            {
                cellsList.Add(tr);
            }
        }

        if (verticalPositioning)
        {
            for (int j = 0; j < cellsList.Count; ++j)
            {
                RectTransform child = cellsList[j];
                // rowsOver is the number of cells in the last, partial line. Columns below
                // rowsOver get colCount cells and later columns one fewer, so the leftover cells
                // end up at the left of the bottom line: 7 cells with 3 per line put j = 0..2 in
                // column 0, j = 3, 4 in column 1 and j = 5, 6 in column 2. The colCount - 1 branch
                // is reached only with at least two lines, because with one line every j is below
                // rowsOver * colCount.
                int rowsOver = childCount % rowCount;
                int colNum = 0; //В какой колонке находится сфера
                int rowNum = 0; //И в какой строке
                if (rowsOver > 0)
                {
                    if (j < rowsOver * colCount)
                    {
                        colNum = j / colCount;
                        rowNum = j % colCount;
                    }
                    else
                    {
                        colNum = (j - rowsOver * colCount) / (colCount - 1) + rowsOver;
                        rowNum = (j - rowsOver * colCount) % (colCount - 1);
                    }
                }
                else
                {
                    colNum = j / colCount;
                    rowNum = j % colCount;
                }

                // x starts at the left edge of the cell area plus half the child's current width.
                // y goes down from the top padding to the cell's vertical center. The row-by-row
                // branch uses the same formulas.
                float x = -width * 0.5f + child.rect.width * 0.5f + (cellSize.x + cellSpacing.x) * colNum;
                float y = -1f * top - (cellSize.y + cellSpacing.y) * rowNum - cellSize.y * 0.5f;
                Vector2 localPos = child.anchoredPosition;
                localPos.x = x;
                localPos.y = y;
                child.anchoredPosition = localPos;
                child.sizeDelta = cellSize;
            }
        }
        else
        {
            for (int j = 0; j < cellsList.Count; ++j)
            {
                RectTransform child = cellsList[j];
                int rowNum = j % rowCount;
                int colNum = j / rowCount;
                float x = -width * 0.5f + child.rect.width * 0.5f + (cellSize.x + cellSpacing.x) * rowNum;
                float y = -1f * top - (cellSize.y + cellSpacing.y) * colNum - cellSize.y * 0.5f;
                Vector2 localPos = child.anchoredPosition;
                localPos.x = x;
                localPos.y = y;
                child.anchoredPosition = localPos;
                child.sizeDelta = cellSize;
            }
        }
        return rt.sizeDelta;
    }

    public void Clear()
    {
        RectTransform rt = GetComponent<RectTransform>();
        for (int j = 0; j < rt.childCount; ++j)
        {
			var tr = rt.GetChild(j) as RectTransform;
            tr.gameObject.SetActive(false);
            // Destroy takes effect only at the end of the frame, so rt.childCount stays the same
            // through the loop, while SetActive(false) hides each child at once.
            Destroy(tr.gameObject);
        }
    }
}
