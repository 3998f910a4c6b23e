/*
 * Builds and manages a scrolling grid of Cell objects, laid out as column GameObjects under a
 * Strip, with addedColumnsPerOneSide extra decorative columns on each side of the width-by-height
 * playable area. CreateField sizes cells from the prefab sprite, builds the grid and fits the
 * camera. CreateItems, GenerateHiddenItems and ShowHiddenItems then fill cells and report each
 * item through onItemAddedOnField. Shift appends a column on the right, scrolls the strip left and
 * fills the new items; when the strip settles, the leftmost column is destroyed and OnShifted is
 * called. Coordinates come from sibling indices, so the child order of columns and cells is what
 * defines x and y.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System;

public class Field : SingletonMonoBehaviour<Field>
{
    /// <summary>
    /// One selectable decoration setup, looked up by id in CreateEntourage; its prefab is expected
    /// to carry an Entourage component, which is fetched and initialised right after instantiation.
    /// </summary>
    [Serializable]
    public class EntourageConfig
    {
        public string name;
        public int id;
        public GameObject entouragePrefab;
    }
    /// <summary>
    /// Searched by id in CreateEntourage; an id with no entry here removes the current entourage
    /// instead.
    /// </summary>
    public List<EntourageConfig> entourageConfigs = new List<EntourageConfig>();
    
    public Strip strip;
    /// <summary>
    /// Replaced by each Shift call and invoked from OnStripScrolled once the scroll has settled and
    /// the leftmost column has been handed to Destroy.
    /// </summary>
    public Action OnShifted;
    /// <summary>
    /// Parent of all column objects, recreated by CreateField; its child order is left-to-right
    /// column order, which GetCell and GetXY turn into coordinates.
    /// </summary>
    [NonSerialized]
    public Transform columnsTransform;
    /// <summary>
    /// Second container parented to the strip and recreated alongside columnsTransform, so anything
    /// placed under it moves with the columns.
    /// </summary>
    [NonSerialized]
    public Transform otherObjectsTransform;
    public GameObject cellPrefab;
    /// <summary>
    /// Handed to cells by ShowMoveRange and cleared from them again by HideMoveRange.
    /// </summary>
    Action<Cell> OnCellChoosed;

    /// <summary>
    /// Decorative columns on each side of the playable width; logical x equals child index minus
    /// this value. Example: with 2, logical column 0 is child 2.
    /// </summary>
    public int addedColumnsPerOneSide;

    /// <summary>
    /// Added to the sprite width to get the spacing between column origins, and counted once on
    /// each end in HeightInUnits.
    /// </summary>
    public float cellsBordersXDelta;
    public float cellsBordersYDelta;

    /// <summary>
    /// Distance between neighbouring column origins, set in CreateField as cell width plus
    /// cellsBordersXDelta.
    /// </summary>
    float columnsOriginDelta;
    /// <summary>
    /// Row spacing, set in CreateField as cell height plus cellsBordersYDelta; Shift also scrolls
    /// the strip by this amount.
    /// </summary>
    float rowsOriginDelta;

    Vector3 cellSize;

    public float cameraOrthosizeMagnifierCoef;

    /// <summary>
    /// Raised for every item placed on the field. The third argument depends on the stage: false
    /// for OnCreate, null for OnShift and OnShowHidden, and the creator string for OnAddHidden.
    /// </summary>
    public Action<Item, AddItemStage, object> onItemAddedOnField;

    [NonSerialized]
    public Entourage entourage;
    /// <summary>
    /// Id of the entourage currently instantiated; reset to 0 when the entourage is removed.
    /// </summary>
    int entourageId;

    int width;
    int height;
    /// <summary>
    /// Passed to grid and column creation; set when the initial player row lies in the lower half
    /// of the field.
    /// </summary>
    bool flipY;

    public int Width
    {
        get { return width; }
    }
    public int Height
    {
        get { return height; }
    }

    public Vector3 CellSizeInUnits
    {
        get { return cellSize; }
    }

    public bool IsFlipped
    {
        get { return flipY; }
    }

    public float HeightInUnits
    {
        get
        {
            // Centre-to-centre distance between the first and last cell of column 0, plus
            // cellSize.x and a border on each end. Example: centres 4.4 apart, cellSize.x 1 and
            // border 0.05 give 5.5.
            var _frontCell = GetCell(0, 0);
            var _backCell = GetCell(0, height - 1);
            var distance = (_frontCell.transform.position - _backCell.transform.position).magnitude +
                                        cellSize.x + 2f * cellsBordersXDelta;

            return distance;
        }
    }

    public float WidthInUnits
    {
        get
        {
            // Same measure along row 0, from column 0 to column width - 1, adding cellSize.y and
            // the Y border on both ends.
            var _leftCell = GetCell(0, 0);
            var _rightCell = GetCell(width - 1, 0);
            var distance = (_leftCell.transform.position - _rightCell.transform.position).magnitude +
                                                cellSize.y + 2f * cellsBordersYDelta;
            return distance;
        }
    }

    public Vector3 GetCenterPosition()
    {
        // Midpoint between the corner cells (0, 0) and (width - 1, height - 1) in world space, so
        // it follows the strip as it scrolls.
        var _leftCell = GetCell(0, 0);
        var _rightCell = GetCell(width - 1, height - 1);
        var center = (_leftCell.transform.position + _rightCell.transform.position) * 0.5f;
        return center;
    }

    public List<Cell> Shift(List<int> items, Action OnShifted)
    {
        // Stored so OnStripScrolled can call it once the scroll completes.
        this.OnShifted = OnShifted;
        var _justAddedColumnCells = AddColumn();
        // Relies on entourage having been created by CreateEntourage, so the appended column is
        // decorated like the existing ones.
        entourage.ApplyForColumn(_justAddedColumnCells);

        // Moves the whole strip left; OnStripScrolled runs when the movement settles.
        strip.Scroll(rowsOriginDelta);

        // last Columns now!
        var _lastColumnCells = GetColumnCellsForNewItems();
        PutItemsInColumn(_lastColumnCells, items);

        // Returns the freshly appended rightmost column, not the column that received the items.
        return _justAddedColumnCells;
    }

    void OnStripScrolled()
    {
        // Child 0 is the leftmost column; removing it after each one-column append keeps the
        // column count the same from one shift to the next.
        var _firstColumn = GetFirstColumnIncludingDecorative();
        Destroy(_firstColumn);
        if (OnShifted != null) OnShifted();
    }

    public void CreateField(JArray jCells, Action<Cell> OnCellChoosed, int initialPlayerX, int initialPlayerY)
    {
        // Cell size comes from the prefab sprite's bounds, so column and row spacing are sprite
        // size plus the border deltas.
        var _cellBounds = cellPrefab.GetComponent<Cell>().spriteRenderer.sprite.bounds.size;
        cellSize = _cellBounds;
        columnsOriginDelta = cellSize.x + cellsBordersXDelta;
        rowsOriginDelta = cellSize.y + cellsBordersYDelta;
        // Subscribed here so that every later Shift finishes in OnStripScrolled.
        strip.onScrolled = OnStripScrolled;
        this.OnCellChoosed = OnCellChoosed;
        // The strip is reset to the origin and any scroll in progress is cancelled before the grid
        // is rebuilt.
        strip.transform.position = Vector3.zero;
        strip.Stop();
        // Any containers from an earlier call are destroyed and replaced with fresh ones under the
        // strip.
        if (columnsTransform != null) Destroy(columnsTransform.gameObject);
        columnsTransform = new GameObject().transform;
        columnsTransform.SetParent(strip.transform, false);
        columnsTransform.name = "Columns";
        if (otherObjectsTransform != null) Destroy(otherObjectsTransform.gameObject);
        otherObjectsTransform = new GameObject().transform;
        otherObjectsTransform.SetParent(strip.transform, false);
        otherObjectsTransform.name = "Other";

        // jCells is indexed as jCells[x][y]: one array per column, with every column taken to be
        // as tall as the first. An empty array throws at jCells[0].
        width = jCells.Count;
        height = ((JArray)jCells[0]).Count;
        // Example: with height 7 and player y 2, 2 < 3.5 holds, so flipY is true.
        flipY = initialPlayerY < (height * 0.5f);
        // Builds the playable columns plus the decorative ones on both sides; items are placed
        // later by CreateItems.
        Utils.CreateGrid(width + addedColumnsPerOneSide * 2, height,
                         columnsOriginDelta, rowsOriginDelta,
                         cellPrefab, columnsTransform, flipY);
        // Must come after grid creation because the camera fit measures the field through GetCell.
        AdjustCamera();
    }

    

    public void CreateItems(JArray jCells)
    {
        // create items
        for (int i = 0; i < width; i++)
            for (int j = 0; j < height; j++)
            {
                // Must run after CreateField with the same array, since cells are fetched by the
                // same x and y. An id of 0 means an empty cell, and an id the factory cannot build
                // is logged and skipped.
                int _itemId = jCells[i][j].Value<int>();
                if (_itemId != 0)
                {
                    var _item = Factory.Instance.CreateCellItem(_itemId);
                    if (_item != null)
                    {
                        var _cell = GetCell(i, j);
                        _cell.AttachedItem = _item;

                        if (onItemAddedOnField != null) onItemAddedOnField(_item, AddItemStage.OnCreate, false);
                    }
                    else
                        Debug.Log(String.Format("Unexpected item id : {0}", _itemId));
                    
                }
            }
    }

    void AdjustCamera()
    {
        Camera _cam = App.Instance.mainCamera;
        var _canvasRectTransform = App.Instance.canvas.transform as RectTransform;
        var _fieldAreaRectTransform = BattleUI.Instance.mainFieldAreaRectTransform;
        // Canvas height over field-area height; it scales the view so the field fills only its UI
        // area rather than the whole screen.
        float _fieldAndCanvasRatioX = _canvasRectTransform.rect.size.y / _fieldAreaRectTransform.rect.size.y;
        var _fieldRectTransform = BattleUI.Instance.mainFieldAreaRectTransform;
        float fieldRatio = WidthInUnits / HeightInUnits;
        float rectRatio = _fieldRectTransform.rect.size.x / _fieldRectTransform.rect.size.y;
        // Fit by height when the field is relatively taller than its UI area, otherwise fit by
        // width. Example: a 6 by 8 field (ratio 0.75) in a 900 by 1000 area (ratio 0.9), with the
        // canvas twice the area's height, gives orthographicSize 4 * 2 = 8.
        if (fieldRatio < rectRatio)
        {
            _cam.orthographicSize = (HeightInUnits * 0.5f) * _fieldAndCanvasRatioX;
        }
        else
        {
            _cam.orthographicSize = ((WidthInUnits) / rectRatio) * 0.5f * _fieldAndCanvasRatioX;
        }

        // adjust position
        // uiy = worldy * (cameraSize * 2f / defaultCameraSize)
        float referenceResolution = _canvasRectTransform.gameObject.GetComponent<CanvasScaler>().referenceResolution.y;
        float delta = _fieldAreaRectTransform.localPosition.y * (_cam.orthographicSize * 2f / referenceResolution);
        // x stays at 0 and y aligns the field's bottom edge (centre minus half height), offset by
        // the UI area's converted position; z keeps the camera's current depth.
        _cam.transform.position = new Vector3(0, GetCenterPosition().y - HeightInUnits * 0.5f - delta,
                                                _cam.transform.position.z);

        // Stores this fitted pose as the camera's starting position.
        BattleCamera.Instance.RememberCurrentPositionAsInitial();
    }

    List<Cell> AddColumn()
    {
        List<Cell> _cells = new List<Cell>();
        var _columnObject = Utils.CreateColumn(height,
                                               columnsOriginDelta,
                                               cellPrefab, flipY);
        var _lastColumn = columnsTransform.GetChild(columnsTransform.transform.childCount - 1);
        // Places the new column one column step right of the current last child's x, at y 0.
        _columnObject.transform.localPosition = new Vector3(_lastColumn.position.x + columnsOriginDelta, 0, 0);
        // Cells are collected in child order, which is the row order y that GetXY reads.
        for (int j = 0; j < height; j++)
        {
            var _cell = _columnObject.transform.GetChild(j).GetComponent<Cell>();
            _cells.Add(_cell);
        }
        _columnObject.transform.SetParent(columnsTransform.transform);
        // Moved to the end so it has the highest child index and sits right of every existing
        // column.
        _columnObject.transform.SetAsLastSibling();
        return _cells;
    }

    void PutItemsInColumn(List<Cell> cells, List<int> items)
    {
        // items is indexed alongside cells, so it needs at least as many entries as the column has
        // cells. A 0 leaves a cell empty, and a null from the factory is skipped without a log.
        for (int i = 0; i < cells.Count; i++)
        {
            if (items[i] != 0)
            {
                var _item = Factory.Instance.CreateCellItem(items[i]);
                if (_item != null)
                {
                    // Items shifted in play Appear, whereas items from CreateItems are attached
                    // without it.
                    _item.animator.SetTrigger("Appear");
                    cells[i].AttachedItem = _item;
                    if (onItemAddedOnField != null) onItemAddedOnField(_item, AddItemStage.OnShift, null);
                }
            }
        }
    }
	
    public void RemoveItemsFromFirstColumn()
    {
        // This is logical column 0, not decorative child 0. Its items only get Disappear and lose
        // their red light; they stay attached to their cells.
        var _firstColumnCells = GetFirstColumnCells();
        for (int i = 0; i < _firstColumnCells.Count; i++)
        {
            if (_firstColumnCells[i].AttachedItem != null)
            {
                var _item = _firstColumnCells[i].AttachedItem;
                _item.animator.SetTrigger("Disappear");

                _item.HideRedLightAnimation();
            }
        }
    }


    public void GenerateHiddenItems(JArray jCells)
    {
        // Each entry needs x, y and creator; card_id is optional.
        foreach (JObject jCell in jCells)
        {
            int x = jCell["x"].Value<int>();
            int y = jCell["y"].Value<int>();
            var _cell = GetCell(x, y);
            // Every hidden item starts from factory id 0, and the result is used without a null
            // check.
            var _item = Factory.Instance.CreateCellItem(0);
            _item.animator.SetTrigger("Appear");
            _cell.AttachedItem = _item;

            if (jCell["card_id"] != null)
            {
                // When card_id is present, the Id setter also swaps the item's sprite.
                BattleItem _itemId = (BattleItem)jCell["card_id"].Value<int>();
                _cell.AttachedItem.Id = _itemId;
            }
            string _creator = jCell["creator"].Value<string>();
            // The creator string is passed as the callback's third argument.
            if (onItemAddedOnField != null) onItemAddedOnField(_item, AddItemStage.OnAddHidden, _creator);
        }
    }

    public void ShowHiddenItems(JArray jCells)
    {
        foreach (JObject jCell in jCells)
        {
            int x = jCell["x"].Value<int>();
            int y = jCell["y"].Value<int>();
            var _cell = GetCell(x, y);
            // Here card_id is required, and the cell must already hold an item, normally one
            // placed by GenerateHiddenItems; setting Id swaps its sprite.
            BattleItem _itemId = (BattleItem)jCell["card_id"].Value<int>();
            _cell.AttachedItem.Id = _itemId;
            if (onItemAddedOnField != null) onItemAddedOnField(_cell.AttachedItem, AddItemStage.OnShowHidden, null);
        }
    }

    public enum AddItemStage
    {
        OnCreate,
        /// <summary>
        /// Alias with the same value as OnCreate, so handlers cannot tell the two apart.
        /// </summary>
        OnAdd = OnCreate,
        OnShift,
        OnAddHidden,
        OnShowHidden
    }

    public Cell GetCell(int x, int y)
    {
        Cell _cell = null;

        // Only y is range-checked: y outside 0..height-1 returns null. x is just offset by
        // addedColumnsPerOneSide, so negative x or x at width or beyond reaches decorative
        // columns.
        if (y >= 0 && y < height)
        {
            // find column transform
            var _columnTransform = columnsTransform.GetChild(x + addedColumnsPerOneSide);
            // Within a column, the child index equals y.
            var _cellTransform = _columnTransform.GetChild(y);
            _cell = _cellTransform.GetComponent<Cell>();
        }

        return _cell;
    }

    public Cell GetCell(int cellIndex)
    {
        // Row-major indexing. Example: width 5 and index 12 give x 2, y 2; GetIndex reverses this.
        int _x = cellIndex % width;
        int _y = cellIndex / width;
        var _result = GetCell(_x, _y);
        return _result;
    }

    public int GetIndex(Cell cell)
    {
        var _xy = GetXY(cell);
        int _index = _xy.y * width + _xy.x;
        return _index;
    }

    public PointXY GetXY(Cell cell)
    {
        // Reverses GetCell: the column's sibling index minus the decorative offset gives x, and
        // the cell's own sibling index gives y. Decorative cells yield x below 0 or at least
        // width.
        var _xy = new PointXY(cell.transform.parent.GetSiblingIndex() - addedColumnsPerOneSide, cell.transform.GetSiblingIndex());
        return _xy;
    }

    public Cell GetCellUnderPosition(Vector3 position)
    {
        Cell _result = null;
        // Casts along +Z from the position and hits only colliders on the Cell layer; the result
        // is null when nothing is hit or the hit object has no Cell.
        Ray _cellRay = new Ray(position, Vector3.forward);
        RaycastHit _hit;
        int _cellMask = 1 << LayerMask.NameToLayer("Cell");
        if (Physics.Raycast(_cellRay, out _hit, float.MaxValue, _cellMask))
        {
            Debug.DrawLine(_cellRay.origin, _hit.point, Color.yellow);
            var _gObject = _hit.collider.gameObject;
            _result = _gObject.GetComponent<Cell>();
        }
        return _result;
    }

    public List<Cell> GetColumnCellsForNewItems()
    {
        var _cells = new List<Cell>();
        var _iteratedColumnCell = GetCell(width - 1, 0);
        // Takes the column after logical column width - 1: the first right-hand decorative column,
        // or the column added by Shift when there are no decorative columns.
        var _iteratedColumnTransform = columnsTransform.GetChild(_iteratedColumnCell.transform.parent.GetSiblingIndex() + 1);
        foreach (Transform _cellOfColumnTransform in _iteratedColumnTransform)
        {
            _cells.Add(_cellOfColumnTransform.GetComponent<Cell>());
        }
        return _cells;
    }

    public List<Cell> GetFirstColumnCells()
    {
        var _cells = new List<Cell>();
        for (int i = 0; i < height; i++)
            _cells.Add(GetCell(0, i));

        return _cells;
    }

    public GameObject GetFirstColumnIncludingDecorative()
    {
        // Child 0 is the leftmost column, which is decorative whenever addedColumnsPerOneSide is
        // above 0.
        var column = columnsTransform.GetChild(0);
        GameObject _gObject = column.gameObject;
        return _gObject;
    }

    public void ShowMoveRange(int x, int y, int radius)
    {
        // get a list
        List<Cell> _cells = new List<Cell>();
        // Rings 1..radius form a filled square of side 2*radius + 1 before clipping; the centre is
        // added separately below. Example: radius 2 gives 8 + 16 + 1 = 25 cells.
        for (int i = 1; i <= radius; i++)
            _cells.AddRange(GetCellsAtRadius(x, y, i, true));

        var _firstPointCell = GetCell(x, y);
        _cells.Add(_firstPointCell);


        foreach (Cell _cell in _cells)
        {
            _cell.AvailableForStep = true;
            // Only cells in range get the choose callback; HideMoveRange later clears it from
            // every cell.
            _cell.OnChoose = OnCellChoosed;
        }
    }

    public void HideMoveRange()
    {
        // Covers decorative columns too, and does nothing before CreateField has run.
        if (columnsTransform != null)
            foreach (Transform _columnTransform in columnsTransform)
                foreach (Transform _cellTransform in _columnTransform)
                {
                    var _cell = _cellTransform.GetComponent<Cell>();
                    _cell.AvailableForStep = false;
                    _cell.OnChoose = null;
                }
    }

    public Cell GetNearestCellWithItemType(Cell currentCell, List<BattleItem> items)
    {
        float _minDist = float.MaxValue;
        Cell _resultCell = null;
        for (int i = 0; i < width; i++)
            for (int j = 0; j < height; j++)
            {
                var _cell = GetCell(i, j);
                // Scans logical cells column by column. On equal distance, the first cell found
                // wins because the comparison is strict. currentCell itself qualifies at distance
                // 0 if its item matches, and null is returned when nothing matches.
                if (_cell.AttachedItem != null && items.Contains(_cell.AttachedItem.Id))
                {
                    float _distance = Vector3.Distance(currentCell.transform.position, _cell.transform.position);
                    if (_minDist > _distance)
                    {
                        _minDist = _distance;
                        _resultCell = _cell;
                    }
                }
            }

        return _resultCell;
    }

    public List<Cell> GetEmptyCellsList()
    {
        var Cells = new List<Cell>();
        // Row-major order; a cell counts as empty only with no attached persons and no item.
        for (int i = 0; i < Height; i++)
            for (int j = 0; j < Width; j++)
            {
                var _cell = GetCell(j, i);
                if (_cell.GetAttachedPersonsCount() == 0 && _cell.AttachedItem == null)
                    Cells.Add(_cell);
            }

        return Cells;
    }

    public List<List<Cell>> GetCellsColumnsIncludingDecorative()
    {
        // All columns in child order, decorative ones included, each listed as its cells in row
        // order.
        List<List<Cell>> columns = new List<List<Cell>>();
        foreach (Transform _column in columnsTransform)
        {
            var Cells = new List<Cell>();
            foreach (Transform _cellTransform in _column)
            {
                Cells.Add(_cellTransform.GetComponent<Cell>());
            }
            columns.Add(Cells);
        }
        return columns;
    }

    /// We just examine border cells
    public List<Cell> GetCellsAtRadius(int x, int y, int radius, bool checkBounds = true)
    {
        // Collects the square ring at Chebyshev distance radius: top and bottom rows of 2*radius +
        // 1 points and side columns of 2*radius - 1, 8*radius points in all. Example: radius 1
        // gives the 8 neighbours.
        var _points = new List<PointXY>();
        for (int i = -radius; i <= radius; i++)
        {
            // y-radius
            _points.Add(new PointXY(x + i, y - radius));

            // y+radius
            _points.Add(new PointXY(x + i, y + radius));
        }
        for (int i = -radius + 1; i <= radius - 1; i++)
        {
            _points.Add(new PointXY(x - radius, y + i));

            _points.Add(new PointXY(x + radius, y + i));
        }

        var _cells = new List<Cell>();
        foreach (PointXY _point in _points)
        {
            var _cell = GetCell(_point.x, _point.y);

            // y below 0 is already excluded by GetCell returning null. With checkBounds off,
            // decorative cells with x outside 0..width-1 can be returned.
            bool boundsPass = _point.x >= 0 && _point.x < width && _point.x >= 0 && _point.y < height;
            if (_cell != null && (!checkBounds || checkBounds && boundsPass))
            {
                _cells.Add(_cell);
            }
        }

        return _cells;
    }

    public List<Cell> GetCellOfType(BattleItem id)
    {
        var _cells = new List<Cell>();
        // Column-major scan of logical cells for an exact Id match; the list is empty when none
        // match.
        for (int i = 0; i < width; i++)
            for (int j = 0; j < height; j++)
            {
                var _cell = GetCell(i, j);
                if (_cell.AttachedItem != null && _cell.AttachedItem.Id == id)
                    _cells.Add(_cell);
            }

        return _cells;
    }

    public void CreateEntourage(int newEntourageId)
    {
        // Find returns null for an unknown id, which takes the removal branch below.
        var _config = entourageConfigs.Find(b => b.id == newEntourageId);

        if (_config != null)
        {
            // A new prefab is built only when the id changes; the same id reuses the existing
            // entourage but still re-initialises it and reapplies it to the columns.
            if (newEntourageId != entourageId)
            {
                if (entourage != null)
                {
                    Destroy(entourage.gameObject);
                    entourage = null;
                }

                GameObject _go = Instantiate(_config.entouragePrefab);
                _go.name = _config.entouragePrefab.name;
                // Parented to the Field without keeping world position, then moved to be centred
                // horizontally and one field height above the field centre.
                _go.transform.SetParent(transform, false);

                var _position = _go.transform.position;
                _position.x = GetCenterPosition().x;
                _position.y = GetCenterPosition().y + HeightInUnits * 1f;
                _go.transform.position = _position;

                entourage = _go.GetComponent<Entourage>();
                entourageId = newEntourageId;
            }

            entourage.Init();

            // apply entourage
            List<List<Cell>> _columns = GetCellsColumnsIncludingDecorative();
            // Covers every current column, decorative ones included; columns appended later are
            // decorated one at a time in Shift.
            for (int i = 0; i < _columns.Count; i++)
            {
                entourage.ApplyForColumn(_columns[i]);
            }
        }
        else
        {
            // destory it
            if (entourage != null)
            {
                Destroy(entourage.gameObject);
                entourage = null;
                entourageId = 0;
            }
        }
    }
}
