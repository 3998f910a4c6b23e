/*
 * Fills the Text on this object with the translation of one or more comma-separated keys in the
 * shared static language, optionally upper-cased and formatted with stored parameters. The text
 * runs on Awake and Reset. Localize with parameters stores them, and later parameterless calls
 * reuse them. When fit is set, FitText scales a dynamic font's size to the rect width or swaps in
 * one of LocalizedStrings' static fonts.
 */
using UnityEngine;
using UnityEngine.UI;

public class Localizator : MonoBehaviour {
	
	/// <summary>
	/// Up only enlarges, Down only shrinks, and BothDirection does either.
	/// </summary>
	public enum FitMode {Up, Down, BothDirection}

	public string key;
	public bool toUpperCase = false;
	public bool fit = false;
	public FitMode fitMode = FitMode.Down;
	private Text textToLocalize;
	/// <summary>
	/// While empty, the translation is shown without string.Format.
	/// </summary>
	private object[] locParams = new object[0];
	private Font initialFont;


	public const string CARD_TITLE_PREFIX = "CellType_title_";
	public const string CARD_DESCRIPTION_PREFIX = "CellType_description_";
	public const string CARD_TOOLTIP_PREFIX = "CellType_tooltip_";
	public const string CARD_TARGET_PREFIX = "target_";


	public const string CONNECTED = "connected";
	public const string DISCONNECTED = "disconnected";


	/// <summary>
	/// Shared by all instances; existing texts change only when Localize runs again.
	/// </summary>
	public static SystemLanguage language = SystemLanguage.English;
	void Awake()
	{
		Localize();
	}

	void Reset()
	{
		Localize();
	}

	public void Localize()
	{
		// An empty key leaves the text untouched and skips fitting.
		if (string.IsNullOrEmpty(key))
		{
			return;
		}
		if (locParams.Length != 0)
		{
			string translation = GetTranslation();
			translation = string.Format(translation, locParams);
			textToLocalize = textToLocalize ?? GetComponent<Text>();
			textToLocalize.text = toUpperCase ? translation.ToUpper() : translation;
		}
		else
		{

			textToLocalize = textToLocalize ?? GetComponent<Text>();
			textToLocalize.text = toUpperCase ? GetTranslation().ToUpper() : GetTranslation();
		}
	
		if (fit)
		{
			FitText();
		}
	}

	public void Localize(params object[] parameters)
	{
		locParams = parameters;
		string translation = GetTranslation();
		translation = string.Format(translation, locParams);
		textToLocalize = textToLocalize ?? GetComponent<Text>();
		textToLocalize.text = toUpperCase ? translation.ToUpper() : translation;

		if (fit)
		{
			FitText();
		}
	}

	private string GetTranslation()
	{
		// "a,b" becomes the translation of a, a space, then the translation of b. Keys are not
		// trimmed, so "a, b" looks up " b".
		string[] keys = key.Split(',');
		string total;
		total = string.Empty;
		for (int i = 0; i<keys.Length; i++)
		{
			total += LocalizedStrings.Instance.GetLocalizedString(keys[i], language);
			if (i != keys.Length - 1)
				total += ' ';
		}
		return total;
	}

	public void FitText()
	{
		textToLocalize = textToLocalize ?? GetComponent<Text>();
		// The first fit remembers the authored font, and later fits restore it first so that
		// static-font selection always starts from the same font.
		if (initialFont == null)
			initialFont = textToLocalize.font;
		else
			textToLocalize.font = initialFont;


		// Overflow on both axes makes preferredWidth the unwrapped width that is compared with the
		// rect.
		textToLocalize.horizontalOverflow = HorizontalWrapMode.Overflow;
		textToLocalize.verticalOverflow = VerticalWrapMode.Overflow;

		var rt = (RectTransform)transform;
		if (textToLocalize.font.dynamic)
		{
			// Example: a rect of 200 and a preferred width of 250 give a ratio of 0.8, so a
			// fontSize of 30 becomes 24 unless the mode is Up. Scaling starts from the current
			// fontSize.
			float sizeRatio = rt.rect.width / textToLocalize.preferredWidth;
			if ((sizeRatio > 1 && fitMode != FitMode.Down)
			    || (sizeRatio < 1 && fitMode != FitMode.Up))
			{
				textToLocalize.fontSize = Mathf.FloorToInt(textToLocalize.fontSize * sizeRatio);
			}
		} else //static font
		{
			textToLocalize.fontSize = 0;
			LocalizedStrings ls = LocalizedStrings.Instance;
			float sizeRatio = rt.rect.width / textToLocalize.preferredWidth;
			if ((sizeRatio > 1 && fitMode != FitMode.Down) || (sizeRatio < 1 && fitMode != FitMode.Up))
			{
				int proporizedSize = Mathf.FloorToInt(textToLocalize.font.fontSize * sizeRatio);
				Font newFont = ls.staticFonts[0];

				// Keeps the last font in list order whose size is at most the scaled size, falling
				// back to the first. For example, sizes 12, 16 and 20 with a font size of 20 and a
				// ratio of 0.9 give 18, so 16 is chosen.
				for (int i = 0; i < ls.staticFonts.Count; i++)
				{
					if (ls.staticFonts[i].fontSize <= proporizedSize)
						newFont = ls.staticFonts[i];
				}
				textToLocalize.font = newFont;
			}

		}
	}

}
