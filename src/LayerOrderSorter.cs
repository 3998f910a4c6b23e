/*
 * Ties the sorting order of every renderer under this object to the grid row of a field cell,
 * keeping each renderer's own base order and adding one shared offset through SetOrder. Awake
 * records the base orders: the authored ones for particle and sprite renderers, and the inspector
 * values for trail and mesh renderers. Update chooses the offset from one of three sources. A
 * parent sorter's current order plus an offset comes first, then a fixed target cell set by
 * SetTargetPosition, and otherwise the cell under the object, which is recomputed only when that
 * cell changes.
 */
using UnityEngine;
using System.Collections.Generic;
using Spine.Unity;

public class LayerOrderSorter : MonoBehaviour {

	/// <summary>
	/// Order step per grid row: with 100, a row index of 3 gives an offset of 300.
	/// </summary>
	public int orderDeltaPerCell = 100;
	/// <summary>
	/// Trail and mesh renderers use these inspector values as their base order instead of their
	/// authored sortingOrder.
	/// </summary>
	public int initOrderForTrailRenderer;
	public int initOrderForMeshRenderer;

	/// <summary>
	/// Each map holds a renderer and the base order it is restored to before the shared offset is
	/// added. The keys are also the only renderers that SetLayer and SetOrder touch, so renderers
	/// added after Awake are not sorted.
	/// </summary>
	private Dictionary<ParticleSystemRenderer, int> prenderesInitOrders = new Dictionary<ParticleSystemRenderer, int>();
	private Dictionary<SpriteRenderer, int> srenderesInitOrders = new Dictionary<SpriteRenderer, int>();
	private Dictionary<TrailRenderer, int> trenderesInitOrders = new Dictionary<TrailRenderer, int>();
	private Dictionary<MeshRenderer, int> mrenderesInitOrders = new Dictionary<MeshRenderer, int>();
	private Dictionary<SkeletonAnimation, int> skeletonsInitOrders = new Dictionary<SkeletonAnimation, int>();

	private bool isRapidEffect;
	private bool isPerson;
	/// <summary>
	/// Last cell Update acted on, so the order is only recomputed when the cell under the object
	/// changes.
	/// </summary>
	private Cell prevCell;

	/// <summary>
	/// Once set, Update stops following the object's own cell and the order stays at the one
	/// computed for this cell.
	/// </summary>
	private Cell targetCell;
	private LayerOrderSorter parentSorter;
	/// <summary>
	/// The default of 1 places this sorter one step above its parent.
	/// </summary>
	private int parentSorterOffset = 1;
	/// <summary>
	/// Offset last passed to SetOrder; child sorters read it through GetCurrentOrder.
	/// </summary>
	private int currentOrder;
	
	/// <summary>
	/// From the next Update on, this sorter's order is the parent's current order plus the offset,
	/// and that takes precedence over the target cell and the object's own cell.
	/// </summary>
	public void SetParentSorter (LayerOrderSorter parentSorter, int offset) {
		this.parentSorter = parentSorter;
		this.parentSorterOffset = offset;
	}

	public void SetParentSorterOffset (int offset) {
		this.parentSorterOffset = offset;
	}

	public int GetCurrentOrder () {
		return currentOrder;
	}

	void Awake () {
		ParticleSystemRenderer[] prenderes = GetComponentsInChildren<ParticleSystemRenderer>();
		SpriteRenderer[] srenderes = GetComponentsInChildren<SpriteRenderer>();
		TrailRenderer[] trenderes = GetComponentsInChildren<TrailRenderer>();
		MeshRenderer[] mrenderes = GetComponentsInChildren<MeshRenderer>();
		SkeletonAnimation[] skeletons = GetComponentsInChildren<SkeletonAnimation>();

		foreach (ParticleSystemRenderer pren in prenderes) {
			prenderesInitOrders.Add(pren, pren.sortingOrder);
		}
		foreach (SpriteRenderer sren in srenderes) {
			srenderesInitOrders.Add(sren, sren.sortingOrder);
		}
		foreach (TrailRenderer tren in trenderes) {
			trenderesInitOrders.Add(tren, initOrderForTrailRenderer);
			tren.sortingLayerName = "Persons";
		}
		foreach (MeshRenderer mren in mrenderes) {
			mrenderesInitOrders.Add(mren, initOrderForMeshRenderer);
			mren.sortingLayerName = "Persons";
		}

		foreach (SkeletonAnimation skeletonAnimation in skeletons) {
		}


		// isPerson changes which point GetCellUnder samples, and isRapidEffect adds one to every
		// computed order.
		isPerson = gameObject.GetComponent<Person>() != null;
		isRapidEffect = gameObject.GetComponent<RapidEffect>() != null;
		
	}

	
	/// <summary>
	/// Looks the cell up once and applies its order. Because targetCell is then non-null, Update no
	/// longer tracks the object's movement.
	/// </summary>
	public void SetTargetPosition (Vector3 targetPosition) {
		targetCell = SingletonMonoBehaviour<Field>.Instance.GetCellUnderPosition(targetPosition);
		int initOrder = ComputeOrderForCell(targetCell);
		SetOrder(initOrder);
	}

	void Update () {
		if (parentSorter != null) {
			int pOrder = parentSorter.GetCurrentOrder();
			// Reapplies only when the parent's order or the offset has changed, so the renderers
			// are not rewritten every frame.
			if ((pOrder + parentSorterOffset) != currentOrder) {
				SetOrder(pOrder + parentSorterOffset);
			}
		}	
		else if (targetCell == null) {
			
			Cell newCell = GetCellUnder();
			// A null cell, for example off the field, keeps the previous order.
			if (newCell != prevCell && newCell != null) {
				int so = ComputeOrderForCell(newCell);
				// Returning here skips the prevCell update, so the same cell is tried again on the
				// next frame.
				if (so == -1) {
					return;
				}
				SetOrder(so);
			}
			
			// prevCell is also set to null, so re-entering the same cell after leaving the field
			// triggers a recompute.
			prevCell = newCell;
		}

	}

	public void SetLayer (string layer) {
		foreach (var kv in prenderesInitOrders) {
			ParticleSystemRenderer pren = kv.Key;
			pren.sortingLayerName = layer;
		}
		foreach (var kVal in srenderesInitOrders) {
			SpriteRenderer sren = kVal.Key;
			sren.sortingLayerName = layer;
		}
		foreach (var kVal in trenderesInitOrders) {
			TrailRenderer tren = kVal.Key;
			tren.sortingLayerName = layer;
		}
		foreach (var kVal in mrenderesInitOrders) {
			MeshRenderer mren = kVal.Key;
			mren.sortingLayerName = layer;
		}
	}

	/// <summary>
	/// Each renderer gets its stored base plus the offset: a sprite authored at 5 with order 300
	/// gets 305. The value replaces the old one rather than adding to it, so repeated calls do not
	/// drift.
	/// </summary>
	public void SetOrder (int order)
	{
		currentOrder = order;
		foreach(var kv in prenderesInitOrders) {
			ParticleSystemRenderer pren = kv.Key;
			int initOrder = kv.Value;
			pren.sortingOrder = initOrder + order;
		}
		foreach(var kVal in srenderesInitOrders) {
			SpriteRenderer sren = kVal.Key;
			int initOrder = kVal.Value;
			sren.sortingOrder = initOrder + order;
		}
		foreach (var kVal in trenderesInitOrders) {
			TrailRenderer tren = kVal.Key;
			int initOrder = kVal.Value;
			tren.sortingOrder = initOrder + order;
		}
		foreach (var kVal in mrenderesInitOrders) {
			MeshRenderer mren = kVal.Key;
			int initOrder = kVal.Value;
			mren.sortingOrder = initOrder + order;
		}
	}

	public Cell GetCellUnder () {
		Vector3 worldPos = transform.position;
		if (isPerson) {
			// Persons sample the point returned by GetWorldPositionOnBody instead of their
			// transform position.
			worldPos = GetComponent<Person>().GetWorldPositionOnBody(0.5f, 0.2f);
		}
		Cell cell = null;
		// Returns null when no Field instance exists.
		if (SingletonMonoBehaviour<Field>.DoesInstanceExist() != null) {
			cell = SingletonMonoBehaviour<Field>.Instance.GetCellUnderPosition(worldPos);
		}
		return cell;
	}
	
	/// <summary>
	/// Order is the row times orderDeltaPerCell, with the row mirrored when the field is flipped.
	/// With Height 10, y 3 and a step of 100, a flipped field gives 700 and an unflipped one 300,
	/// and a rapid effect adds 1. Returns -1 when there is no cell, no field or no coordinates.
	/// </summary>
	int ComputeOrderForCell(Cell cell)
	{
		int calcOrder = -1;
		if (cell != null && SingletonMonoBehaviour<Field>.DoesInstanceExist() != null) {
			PointXY cellXY = SingletonMonoBehaviour<Field>.Instance.GetXY(cell);
			if (cellXY != null) {
				bool isFlipped = SingletonMonoBehaviour<Field>.Instance.IsFlipped;
				calcOrder = (isFlipped ? SingletonMonoBehaviour<Field>.Instance.Height - cellXY.y : cellXY.y) * orderDeltaPerCell;
				if (isRapidEffect) {
					++calcOrder;
				}
			}
		}
		return calcOrder;
	}
}
