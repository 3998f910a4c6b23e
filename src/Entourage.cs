/*
 * Scrolls parallax background layers with the field and decorates board cells. Each Field strip
 * scroll moves every layer by dx times its coefficient. A layer's first child moves to the end
 * once it passes the camera's left edge. ApplyForColumn gives a column's cells weighted random
 * content and an alternating chess pattern, and flips the start value so neighbouring columns form
 * a checkerboard.
 */
using System.Collections.Generic;
using UnityEngine;

public class Entourage : MonoBehaviour {
	[System.Serializable]
	public class RandomCellContentConfig {
		public string name;
		public Sprite sprite;
		public float weight;
	}

	[System.Serializable]
	public class ParalaxFeedConfig {
		public string name;
		public GameObject paralaxFeed;
		public float shiftCoef;
		public bool randomMode;
		public float randomOffsetMin;
		public float randomOffsetMax;
		public int orderForMeshCase;
	}

	public List<RandomCellContentConfig> randomCellContentConfigs = new List<RandomCellContentConfig>();
	public List<ParalaxFeedConfig> feedConfigs = new List<ParalaxFeedConfig>();
	public Sprite chessPatternSprite;

	private Dictionary<int, float> randomCellContentsWeights;
	bool startsWithNoPattern;
	float mainCameraLeftBorderX;

	private void Start() {
		Camera cam = App.Instance.mainCamera;
		// Left edge of an orthographic camera: x 0, size 5 and aspect 16/9 give -8.89. The loop
		// that follows repeats because each call recycles at most one child per layer.
		mainCameraLeftBorderX = cam.transform.position.x - cam.orthographicSize * cam.aspect;

		while (ShiftAndShuffle(0)) ;

		SetRightLayerAndOrderForMeshes();
	}

	public void Init() {
		startsWithNoPattern = !startsWithNoPattern;
	}

	private void OnEnable() {
		Field.Instance.strip.onScrolling += OnFieldShift;
	}

	private void OnDisable() {
		if (Field.DoesInstanceExist()) {
			Field.Instance.strip.onScrolling -= OnFieldShift;
		}
	}

	void SetRightLayerAndOrderForMeshes() {
		for (int i = 0; i < feedConfigs.Count; i++) {
			// Only direct children that have a MeshRenderer get the Background layer.
			for (int j = 0; j < feedConfigs[i].paralaxFeed.transform.childCount; j++) {
				MeshRenderer mr = feedConfigs[i].paralaxFeed.transform.GetChild(j).gameObject.GetComponent<MeshRenderer>();
				if (mr != null) {
					mr.sortingLayerName = "Background";
					mr.sortingOrder = feedConfigs[i].orderForMeshCase;
				}
			}
		}
	}

	private void OnFieldShift(float dx) {
		ShiftAndShuffle(dx);
	}


	private bool ShiftAndShuffle(float dx) {
		bool shifted = false;
		for (int i = 0; i < feedConfigs.Count; i++) {
			GameObject parent = feedConfigs[i].paralaxFeed;
			float coef = feedConfigs[i].shiftCoef;
			bool randomMode = feedConfigs[i].randomMode;
			float offsetMin = feedConfigs[i].randomOffsetMin;
			float offsetMax = feedConfigs[i].randomOffsetMax;
			int orderInLayer = feedConfigs[i].orderForMeshCase;

			parent.transform.Translate(-dx * coef, 0, 0);
			Transform first = parent.transform.GetChild(0);
			Transform last = parent.transform.GetChild(parent.transform.childCount - 1);

			if (randomMode) {
				SpriteRenderer spriteRenderer = first.GetComponent<SpriteRenderer>();
				Vector3 leftMostSpritePoint = Utils.GetPositionOnSprite(spriteRenderer, 1, 0.5f);
				// In random mode the child is placed after the last child with a random gap
				// between the min and max offsets.
				if (leftMostSpritePoint.x < mainCameraLeftBorderX) {
					float randomOffset = Random.Range(offsetMin, offsetMax);
					Vector3 position = first.position;
					position.x = last.position.x + randomOffset;
					first.position = position;
					first.transform.SetAsLastSibling();
					shifted = true;
				}
			}
			else {
				// Spacing comes from the first two children, so this mode needs at least two
				// evenly spaced children.
				Transform second = parent.transform.GetChild(1);
				Vector3 spriteWidth = second.transform.position - first.transform.position;
				spriteWidth.y = 0;
				spriteWidth.z = 0;
				Vector3 position = first.position;
				position.x += (spriteWidth.x * 0.5f);
				// This tests the first child's centre plus half the spacing. With spacing 4 at x
				// -11 the result is -9, which is below -8.89, so the child moves to the last
				// child's x plus 4.
				if (position.x < mainCameraLeftBorderX) {
					first.position = last.position + spriteWidth;
					first.transform.SetAsLastSibling();
					shifted = true;
				}
			}
		}
		return shifted;
	}

	public void ApplyForColumn(List<Cell> cells) {
		for (int i = 0; i < cells.Count; i++) {
			cells[i].randomContentSpriteRenderer.sprite = GetRandomContentSprite();
			cells[i].chessPatternSpriteRenderer.sprite = chessPatternSprite;
			cells[i].ChessPattern = i % 2 == 0 ? startsWithNoPattern : !startsWithNoPattern;
		}
		// Flipping here makes the next column start with the opposite pattern value.
		startsWithNoPattern = !startsWithNoPattern;
	}

	public Sprite GetRandomContentSprite() {
		// The index-to-weight map is built once, so later changes to the configs are not
		// reflected.
		if (randomCellContentsWeights == null) {
			randomCellContentsWeights = new Dictionary<int, float>();
			for (int i = 0; i < randomCellContentConfigs.Count; i++) {
				randomCellContentsWeights.Add(i, randomCellContentConfigs[i].weight);
			}
		}

		int index = Utils.GetWeightedRandomNumber(randomCellContentsWeights);
		return randomCellContentConfigs[index].sprite;
	}
}
