/*
 * Helpers that sweep every UI Text found by Resources.FindObjectsOfTypeAll, inactive ones
 * included. One sweep lists texts with more than two outline or shadow effects. Another swaps
 * fonts from fontsToInsert and makes sure each text has an Outline and a plain Shadow. A third
 * only adds those effects. Texts needing attention collect in incorrectsTexts.
 */
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine;
using System;

public class TextSearcher : SingletonMonoBehaviour <TextSearcher>
{
	[Serializable]
	public class FontInfo 
	{
		public string size;
		public Font font;
	}
	public List<FontInfo> fontsToInsert = new List<FontInfo>();
	
	public List<GameObject> incorrectsTexts = new List<GameObject>();

	public void SearchIncorrectTexts() 
	{
		// ReplaceFonts appends to this list without clearing it, so this clear is what resets it.
		incorrectsTexts.Clear();

		Text[] texts = Resources.FindObjectsOfTypeAll<Text>();

		for (int i=0; i < texts.Length; i++) 
		{
			UnityEngine.UI.Outline[] outlines = texts[i].GetComponents<UnityEngine.UI.Outline>();
			// Outline derives from Shadow, so this count includes the outlines as well.
			Shadow[] shadows = texts[i].GetComponents<Shadow>();

			if (outlines.Length > 2 || shadows.Length > 2) 
			{
				incorrectsTexts.Add(texts[i].gameObject);
			}
		}
	}

	public void ReplaceFonts()
	{
		Text[] texts = Resources.FindObjectsOfTypeAll<Text>();

		for (int i=0; i < texts.Length; i++) 
		{
			// replacing fonts and checking
			texts[i].fontStyle = FontStyle.Normal;
			if (texts[i].fontSize != 0)
			{
				FontInfo font = null;
				int dif = Int32.MaxValue;

				foreach (FontInfo fi in fontsToInsert) 
				{
					// The closest size wins, and ties go to the later entry. With sizes "15" and
					// "20", a fontSize of 18 gives diffs 3 then 2 and picks "20". Each size must
					// parse as an integer, and the list must not be empty.
					int newDif = Mathf.Abs(Int32.Parse(fi.size) - texts[i].fontSize);
					if (newDif <= dif) 
					{
						font = fi; 
						dif = newDif;
					}
				}

				texts[i].font = font.font;

				UnityEngine.UI.Outline outline = texts[i].gameObject.GetComponent<UnityEngine.UI.Outline>();
				// GetComponents<Shadow> also returns Outline components, so the exact-type check
				// finds only a plain Shadow.
				Shadow shadow = Array.Find(texts[i].gameObject.GetComponents<Shadow>(), s => s.GetType() == typeof(Shadow));
				
				if (outline == null) 
				{
					outline = texts[i].gameObject.AddComponent<UnityEngine.UI.Outline>();
					outline.useGraphicAlpha = true;
					outline.effectColor = Color.black;
				}
				
				if (shadow == null) 
				{
					shadow = texts[i].gameObject.AddComponent<Shadow>();
					shadow.useGraphicAlpha = true;
					shadow.effectColor = Color.black;
				}
			}
			else if (texts[i].font != null) 
			{
				// With no size set, the font is matched by its asset name containing an entry's
				// size string. Texts with no match are listed and get no new font.
				FontInfo font = fontsToInsert.Find(fi => texts[i].font.name.Contains(fi.size));
				if (font == null)
				{
					incorrectsTexts.Add(texts[i].gameObject);
				}
				else 
				{
					texts[i].font = font.font;

					UnityEngine.UI.Outline outline = texts[i].gameObject.GetComponent<UnityEngine.UI.Outline>();
					Shadow shadow = Array.Find(texts[i].gameObject.GetComponents<Shadow>(), s => s.GetType() == typeof(Shadow));
					
					if (outline == null) 
					{
						outline = texts[i].gameObject.AddComponent<UnityEngine.UI.Outline>();
						outline.useGraphicAlpha = true;
						outline.effectColor = Color.black;
					}
					
					if (shadow == null) 
					{
						shadow = texts[i].gameObject.AddComponent<Shadow>();
						shadow.useGraphicAlpha = true;
						shadow.effectColor = Color.black;
					}
				}
			}
			else 
			{
				// Texts with no font at all fall back to the first entry whose font asset name
				// contains "15".
				FontInfo font = fontsToInsert.Find(fi => fi.font.name.Contains("15"));
				texts[i].font = font.font;

				UnityEngine.UI.Outline outline = texts[i].gameObject.GetComponent<UnityEngine.UI.Outline>();
				Shadow shadow = Array.Find(texts[i].gameObject.GetComponents<Shadow>(), s => s.GetType() == typeof(Shadow));
				
				if (outline == null) 
				{
					outline = texts[i].gameObject.AddComponent<UnityEngine.UI.Outline>();
					outline.useGraphicAlpha = true;
					outline.effectColor = Color.black;
				}
				
				if (shadow == null) 
				{
					shadow = texts[i].gameObject.AddComponent<Shadow>();
					shadow.useGraphicAlpha = true;
					shadow.effectColor = Color.black;
				}
			}

			// Every text ends with fontSize 0, so a later run takes the name-matching branch
			// instead of the size comparison.
			texts[i].fontSize = 0;
		}
	}

	public void AddOutlinesAndShadows()
	{
		Text[] texts = Resources.FindObjectsOfTypeAll<Text>();

		for (int i=0; i < texts.Length; i++) 
		{
			UnityEngine.UI.Outline outline = texts[i].gameObject.GetComponent<UnityEngine.UI.Outline>();
			Shadow shadow = Array.Find(texts[i].gameObject.GetComponents<Shadow>(), s => s.GetType() == typeof(Shadow));
			
			try 
			{
				if (outline == null) 
				{
					outline = texts[i].gameObject.AddComponent<UnityEngine.UI.Outline>();
					outline.useGraphicAlpha = true;
					outline.effectColor = Color.black;
				}
				
				if (shadow == null) 
				{
					shadow = texts[i].gameObject.AddComponent<Shadow>();
					shadow.useGraphicAlpha = true;
					shadow.effectColor = Color.black;
				}
			}
			catch (Exception e) 
			{
				// A failure on one text is logged, and the sweep moves on to the next.
				Debug.Log(e.Message);
			}
		}
	}
}
