/*
 * Static helpers: grids of cells centred on a parent, canvas, sprite and mesh position mapping,
 * dictionaries written as XML attributes, time-span text and localization keys with arguments,
 * shuffling and weighted picking, child queries, MD5 hex digests, RectTransform overlap and aspect
 * scaling. CreateGrid builds on CreateColumn, LocalizeTimeSpan joins the key and argument helpers,
 * and TimeSpanToStringShort caches localized unit suffixes in static fields on first use.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Security.Cryptography;

public class Utils
{
	/// <summary>
	/// Cells are centred vertically on the column's origin: height 3 with delta 2 gives y 2, 0, -2,
	/// or -2, 0, 2 when flipY is true. A null prefab yields empty GameObjects.
	/// </summary>
	public static UnityEngine.GameObject CreateColumn(int height, float rowOriginDelta, GameObject cellPrefab, bool flipY)
	{
		GameObject column = new GameObject();		
		column.name = "Column";

		float cellPosY = (height - 1) * rowOriginDelta / 2.0f;
		if (flipY)
			cellPosY = -cellPosY;

		for (int y = 0; y < height; ++y)
		{
			var cellInstance = cellPrefab == null ? new GameObject() : UnityEngine.Object.Instantiate(cellPrefab);
			cellInstance.transform.SetParent(column.transform);
			cellInstance.transform.SetAsLastSibling();
			cellInstance.name = "Cell";
			cellInstance.transform.localPosition = new Vector3 (0.0f, cellPosY - y * rowOriginDelta * (flipY ? -1.0f : 1.0f), 0.0f);
		}

		return column;
	}

	/// <summary>
	/// Columns are centred horizontally on parentTransform: width 4 with delta 1 gives x -1.5,
	/// -0.5, 0.5, 1.5; the array is indexed left to right.
	/// </summary>
	public static GameObject[] CreateGrid(int width, int height, float columnOriginDelta, float rowOriginDelta, GameObject cellPrefab, 
		Transform parentTransform, bool flipY)
	{
		GameObject[] columns = new GameObject[width];

		float columnPosX = -(width - 1) * columnOriginDelta / 2.0f;
		for (int x = 0; x < width; ++x)
		{
			GameObject columnTemp = CreateColumn(height, rowOriginDelta, cellPrefab, flipY);

			columnTemp.transform.SetParent(parentTransform);
			columnTemp.transform.SetAsLastSibling();
			float localColumnPosX = columnPosX + x * columnOriginDelta;
			columnTemp.transform.localPosition = new Vector3(localColumnPosX, 0f, 0.0f);

			columns[x] = columnTemp;
		}

		return columns;
	}

	/// <summary>
	/// Goes world point to screen point with the main camera, then to the canvas rect's local
	/// space, then back to world space on the canvas plane.
	/// </summary>
	public static Vector3 GetPointOnCanvas(Vector3 worldPos, Canvas canvas)
	{
		Vector3 screenPos = SingletonMonoBehaviour<App>.Instance.mainCamera.WorldToScreenPoint(worldPos);

		Vector2 localpoint;
		RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas.transform as RectTransform, screenPos,
			SingletonMonoBehaviour<App>.Instance.mainCamera, out localpoint);

		return canvas.transform.TransformPoint(localpoint);
	}

	/// <summary>
	/// u and v are fractions of the sprite's size measured from its bottom-left corner: a
	/// 2-unit-wide sprite with centred pivot at x 5 and u 0.25 gives x 4.5.
	/// </summary>
	public static Vector3 GetPositionOnSprite(SpriteRenderer spriteRenderer, float u, float v)
	{
		Sprite sprite = spriteRenderer.sprite;
		Vector2 pivot = new Vector3(sprite.pivot.x / sprite.rect.width, sprite.pivot.y / sprite.rect.height);
		Vector3 offset = new Vector3(sprite.bounds.size.x * pivot.x, sprite.bounds.size.y * pivot.y, 0.0f);
		Vector3 desiredPosition = spriteRenderer.transform.position - offset + new Vector3(sprite.bounds.size.x * u,
			sprite.bounds.size.y * v, 0.0f);
		
		return desiredPosition;
	}

	public static Vector3 GetWorldPositionOnMesh(MeshRenderer meshRenderer, float u, float v)
	{
		Vector3 position = meshRenderer.bounds.center + GetLocalPositionOnMesh(meshRenderer, u, v);
		return position;
	}

	/// <summary>
	/// Offset from the bounds centre: u 1 gives x = 0.5 × extents.x, v 1 gives y = extents.y, and u
	/// 0.5 with v 0.5 gives zero.
	/// </summary>
	public static Vector3 GetLocalPositionOnMesh(MeshRenderer meshRenderer, float u, float v)
	{
		Vector3 localPosition =  new Vector3(
			(u - 0.5f) * meshRenderer.bounds.extents.x,
			(v * 2.0f - 1.0f) * meshRenderer.bounds.extents.y,
			0);
		return localPosition;
	}

	/// <summary>
	/// One element with an attribute per entry, values via ToString; the node is not inserted into
	/// xDoc, so the caller must append it.
	/// </summary>
	public static XmlNode CreateXmlNode<V>(XmlDocument xDoc, string nodeName, Dictionary<string, V> dict)
	{
		XmlNode xNode = xDoc.CreateNode(XmlNodeType.Element, nodeName, string.Empty);
		
		foreach(var data in dict) {
			XmlAttribute xAttr = xDoc.CreateAttribute(data.Key.ToString());
			xAttr.Value = data.Value.ToString();
			xNode.Attributes.Append(xAttr);
		}
		
		return xNode;
	}
	
	/// <summary>
	/// Unit suffixes filled by TimeSpanToStringShort while localized is false.
	/// </summary>
	static string hours = string.Empty;
	static string minutes = string.Empty;
	static string seconds = string.Empty;

	/// <summary>
	/// Clearing this makes the next TimeSpanToStringShort call reload the suffixes.
	/// </summary>
	public static bool localized;



	/// <summary>
	/// Lists units from the largest non-zero one down to seconds: 1 h 0 min 5 s gives "1h 0min 5s",
	/// 45 s gives "45s"; negative spans fall to the seconds branch.
	/// </summary>
	public static string TimeSpanToString(TimeSpan ts)
	{
		string localizedText = string.Empty;
		if (ts.Days > 0) {
			localizedText = string.Format("{0}d {1}h {2}min {3}s",ts.Days, ts.Hours, ts.Minutes, ts.Seconds);
		} else if (ts.Hours > 0) {
			localizedText = string.Format("{0}h {1}min {2}s",ts.Hours, ts.Minutes, ts.Seconds);
		} else if (ts.Minutes > 0) {
			localizedText = string.Format("{0}min {1}s",ts.Minutes, ts.Seconds);
		} else {
			localizedText = string.Format("{0}s",ts.Seconds);
		}

		return localizedText;
	}

	/// <summary>
	/// Names at most the two largest units; days are folded into hours, so a span of days uses the
	/// hours keys, and seconds are dropped once hours are present.
	/// </summary>
	public static string LocalizationKeyTimeSpan(TimeSpan ts)
	{
		string localizationKey = string.Empty;
		if (ts.Days > 0) {
			if(ts.Minutes>0)
				localizationKey = "hours_minutes";
			else
				localizationKey = "hours";
		} else if (ts.Hours > 0) {
			if(ts.Minutes>0)
				localizationKey = "hours_minutes";
			else
				localizationKey = "hours";
		} else if (ts.Minutes > 0){
			if(ts.Seconds > 0)
				localizationKey = "minutes_seconds";
			else
				localizationKey = "minutes";
		}else
			localizationKey = "seconds";

		return localizationKey;
	}
	
	/// <summary>
	/// Matches LocalizationKeyTimeSpan branch by branch: 1 day 2 h 30 min gives hours_minutes with
	/// 26 and 30.
	/// </summary>
	public static object[] LocalizationParamTimeSpan(TimeSpan ts)
	{
		object[] args;
		if (ts.Days > 0) {
			if(ts.Minutes > 0)
				args =new object[]{ts.Days*24 + ts.Hours,ts.Minutes};
			else
				args =new object[]{ts.Days*24 + ts.Hours};
		} else if (ts.Hours > 0) {
			if(ts.Minutes > 0)
				args =new object[]{ts.Hours, ts.Minutes};
			else
				args =new object[]{ts.Hours};	
		} else if (ts.Minutes > 0) {
			if(ts.Seconds > 0)
				args =new object[]{ts.Minutes, ts.Seconds};
			else
				args =new object[]{ts.Minutes};	
		} else
			args =new object[]{ts.Seconds};
		
		return args;
	}

	public static void LocalizeTimeSpan(TimeSpan ts, ref Localizator loc)
	{
		loc.key = LocalizationKeyTimeSpan(ts);
		loc.Localize(LocalizationParamTimeSpan(ts));
	}

	// из TimeSpan в формат з - час (Hours) минут (Minutes) секунд (Seconds), например 3 ч 10 мин 15 с
	public static string TimeSpanToStringShort(TimeSpan ts)
	{
		// Suffixes come from the current Localizator.language and are reused until localized is
		// cleared.
		if(!localized)
		{
			localized = true;
			hours = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("hour",Localizator.language);
			minutes = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("min",Localizator.language);
			seconds = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("sec",Localizator.language);
		}
		
		string localizedText = string.Empty;
		// Number and suffix are joined with no space: 1 day 0 h 0 min gives "24" followed by the
		// hour suffix.
		if (ts.Days > 0) {
			if(ts.Minutes>0)
				localizedText = string.Format("{0}{2} {1}{3}",ts.Days*24 + ts.Hours,ts.Minutes,hours,minutes);
			else
				localizedText = string.Format("{0}{1}",ts.Days*24 + ts.Hours,hours);
		} else if (ts.Hours > 0) {
			if(ts.Minutes>0)
				localizedText = string.Format("{0}{2} {1}{3}",ts.Hours,ts.Minutes,hours,minutes);
			else
				localizedText = string.Format("{0}{1}",ts.Hours,hours);
		} else if (ts.Minutes > 0){
			if(ts.Seconds > 0)
				localizedText = string.Format("{0}{2} {1}{3}",ts.Minutes,ts.Seconds,minutes,seconds);
			else
				localizedText = string.Format("{0}{1}",ts.Minutes,minutes);
		}else
			localizedText = string.Format("{0}{1}",ts.Seconds,seconds);
		
		return localizedText;
	}
	
	// количество времени (currentTimeValue) которое прошло из максимального времени (maxTimeValue),
	// описывается как значение $x ^ 2 $, на графике рост значения будет описан кривой Безье.
	public static float GetAcceleratedValue(float currentTimeValue, float maxTimeValue)
	{
		// 3 of 6 seconds gives 0.25; past the maximum the result exceeds 1, and maxTimeValue 0
		// yields infinity or NaN.
		float accelValue = currentTimeValue * currentTimeValue / (maxTimeValue * maxTimeValue);
		return accelValue;
	}

	// Обходит объект и его детей
	public static void DoIterate(GameObject gameObject, Action<GameObject> childHandler)
	{
		// Depth-first, parent before its children.
		childHandler(gameObject);
		foreach(Transform child in gameObject.transform)
			DoIterate(child.gameObject, childHandler);
	}
	
	// Перемешивает List
	public static void RandomListShuffle<T>(List<T> list)
	{
		// Fisher–Yates: each step swaps slot i with a random slot from i to the end, since the int
		// max of Random.Range is exclusive; lists of 0 or 1 items are untouched.
		for(int i = 0; i < list.Count - 1; i++)
		{
			int isign = UnityEngine.Random.Range(0, list.Count - i);
			T lhs = list[i];
			list[i] = list[i + isign];
			list[i + isign] = lhs;
		}
	}

	public static void Swap<T>(ref T lhs, ref T rhs) {
		T temp = lhs;
		lhs = rhs;
		rhs = temp;
	}

	public static int GetActiveChildCount(Transform tr)
	{
		int activeChildCount = 0;
		// Counts direct children only, by their own activeSelf flag.
		foreach(Transform ch in tr)
		{
			if(ch.gameObject.activeSelf)
				activeChildCount++;
		}
		return activeChildCount;
	}

	public static Transform GetFirstActiveChild(Transform tr)
	{
		foreach(Transform ch in tr)
		{
			if(ch.gameObject.activeSelf)
				return ch;
		}

		return null;
	}
	
	/// <summary>
	/// Walks cumulative weights: {1:1, 2:3} with a draw of 2.5 passes key 1 and stops at key 2. A
	/// draw of exactly 0 matches no key and, like an empty dictionary, returns 0.
	/// </summary>
	public static int GetWeightedRandomNumber(Dictionary<int, float> weights)
	{	
		float weightsSum = 0;
		foreach(var w in weights) {
			weightsSum += w.Value;
		}

		float random = UnityEngine.Random.Range(0, weightsSum);
		
		float current = 0;
		int number = 0;

		foreach(var w in weights) {
			var prev = random > current;
			current += w.Value;
			if (random <= current && prev) {
				number = w.Key;
				break;
			}
		}		
		
		return number;
	}

	public string  CorrectJsonDoubleArray (string prettyJson)
	{
		string result = string.Empty;
		int squerOpenBracketIndex = -1;
		int squerOpenBracketNextIndex = -1;
		for(int i=0; i<prettyJson.Length; i++)
		{
			if(prettyJson[i] == '[')
			{
				if(squerOpenBracketIndex != -1)
				{
					string stringBetweenBracets = prettyJson.Substring(squerOpenBracketIndex, i - squerOpenBracketIndex).Trim();
					if(stringBetweenBracets.Length >0)
					{
						squerOpenBracketIndex = i;
					}
				}

				squerOpenBracketIndex = i;
				continue;
			}
			if(prettyJson[i] == ']')
			{

			}
		}

		return result;
	}
	
	/// <summary>
	/// 16-byte digest as 32 lowercase hex characters, two per byte.
	/// </summary>
	public static string ComputeMD5Hash(byte[] dataBytes) 
	{

		MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
		byte[] hashBytes = md5.ComputeHash(dataBytes);
		StringBuilder sb = new StringBuilder();
		for (int i = 0; i < hashBytes.Length; i++)
		{
			sb.Append(hashBytes[i].ToString("x2"));
		}
		return sb.ToString();
	}
	/// <summary>
	/// Puts rt2's bounds in rt1's local space and tests them against half of rt1's width and height
	/// around its local origin; touching edges count as overlapping.
	/// </summary>
	public static bool IsRectTransformsIntersects(RectTransform rt1, RectTransform rt2)
	{
		var localBounds2 = RectTransformUtility.CalculateRelativeRectTransformBounds(rt1, rt2);
		var localMax2 = localBounds2.max;
		var localMin2 = localBounds2.min;
		
		var w2 = rt1.rect.width * 0.5f;
		var h2 = rt1.rect.height * 0.5f;
		
		var xOverlap = !(localMax2.x < -w2 || localMin2.x > w2);
		var yOverlap = !(localMax2.y < -h2 || localMin2.y > h2);
		var overlapTest = (xOverlap && yOverlap);

		return overlapTest;
	}

	/// <summary>
	/// Uniform scale is camera aspect over reference aspect: a 1920×1080 reference on a 4:3 screen
	/// gives about 0.75.
	/// </summary>
	public static void ScaleForActualAspectRatio(CanvasScaler canvasScaler, Transform transformToScale)
	{
		float initialAspectRatio = canvasScaler.referenceResolution.x / canvasScaler.referenceResolution.y;
		float laterFactor =  SingletonMonoBehaviour<App>.Instance.mainCamera.aspect / initialAspectRatio;
		transformToScale.localScale = Vector3.one * laterFactor;
	}
}
