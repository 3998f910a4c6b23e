/*
 * Loads XML translation files from Resources/Localizations/<language> for every SystemLanguage
 * into a key-to-language-to-text table and answers lookups from it, using the device language when
 * none is given. Awake and Reset rebuild both this table and a list of non-dynamic fonts.
 * FindRepeatedKeys reuses the same loading path to report keys that occur more than once within
 * one language.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using UnityEngine;

public class LocalizedStrings : SingletonMonoBehaviour<LocalizedStrings> {
	
	/// <summary>
	/// Per-file rule for building keys, matched by TextAsset name.
	/// </summary>
	[Serializable]
	public class KeyConstructionConfig {
		public string filename;
		public bool addFilenameToKey;
		public bool addColumnNameToKey;
	}
	
	
	/// <summary>
	/// Key, then language, then text; a later file with the same key and language overwrites the
	/// earlier value.
	/// </summary>
	private SortedDictionary<string, SortedDictionary<SystemLanguage, string>> locStrings 
		= new SortedDictionary<string, SortedDictionary<SystemLanguage, string>>();

	private SortedDictionary<SystemLanguage, List<string>> languagesKeys
		= new SortedDictionary<SystemLanguage, List<string>>();

	public List<string> repeatedKeys = new List<string>();
	
	public List<KeyConstructionConfig> keysConstructionConfigs = new List<KeyConstructionConfig>();
	public List<Font> staticFonts = new List<Font>();
	
	#region Load

	protected override void Awake()
	{
		base.Awake();
		LoadFonts();
		InitLocalizationDictionaries();
	}

	void Reset()
	{
		LoadFonts();
		InitLocalizationDictionaries();
	}

	void LoadFonts()
	{
		staticFonts.Clear();
		Font[] fonts = Resources.LoadAll<Font>("Fonts");
		foreach (var f in fonts) 
		{
			if (!f.dynamic) staticFonts.Add(f);
		}
		
		// Sorted by ascending fontSize.
		staticFonts.Sort(delegate(Font l, Font r) {
			return l.fontSize.CompareTo(r.fontSize);
		});
	}

	public void InitLocalizationDictionaries()
	{
		// Cleared first so repeated calls start from an empty table.
		locStrings.Clear();
		// for all languages
		ForEachLanguage(delegate(SystemLanguage lang) {
			
			LoadAndIterateLocalizationValues(lang, delegate(string key, string value, TextAsset textAsset) {
				// add translations to localization dictionary
				
				// new translation - key on dictionary not found
				if (!locStrings.ContainsKey(key))
				{
					locStrings.Add(key, new SortedDictionary<SystemLanguage, string>());
				}
				
				// add
				locStrings[key][lang] = value;
			});
		});
	}
	
	public void FindRepeatedKeys()
	{
		repeatedKeys.Clear();
		languagesKeys.Clear();
		
		// for all languages
		ForEachLanguage(delegate(SystemLanguage lang) {

			LoadAndIterateLocalizationValues(lang, delegate(string key, string value, TextAsset textAsset) {
				// find repeatedKeys
				if (!languagesKeys.ContainsKey(lang))
				{
					languagesKeys.Add(lang, new List<string>());
				}
				
				if (languagesKeys[lang].Contains(key))
				{
					// Only second and later occurrences are reported, so a key seen three times in
					// one language yields two entries.
					repeatedKeys.Add(string.Format("Key:{0} for {1}", key, lang));
				}
				else 
				{
					languagesKeys[lang].Add(key);
				}
			});
		});
	}
	
	void ForEachLanguage(Action<SystemLanguage> onEachLang)
	{
		// for all languages
		string[] names = Enum.GetNames(typeof(SystemLanguage));
		foreach (string name in names) {
			SystemLanguage lang = (SystemLanguage)Enum.Parse(typeof(SystemLanguage), name);
			if (onEachLang != null) onEachLang(lang);
		}
	}
	
	public void LoadAndIterateLocalizationValues(SystemLanguage lang, Action<string, string, TextAsset> onEachValue)
	{
		// search localization files for language
		string path = string.Format("Localizations/{0}", lang);
		TextAsset[] data = Resources.LoadAll<TextAsset>(path);
		
		foreach (TextAsset textAsset in data) {
			// textAsset to dictionary
			XmlDocument xmlDoc = new XmlDocument();
			// With no resolver, the parser does not fetch external DTDs or entities that the file
			// refers to.
			xmlDoc.XmlResolver = null;
			xmlDoc.LoadXml(textAsset.text);
			foreach (XmlNode node in xmlDoc.DocumentElement.ChildNodes) {
				string columnName = node.GetStr("column_name");
				string keyName = node.GetStr("id");
				string value = node.GetStr("value");
				
				// The column prefix is applied before the file prefix, so file Items, column name
				// and id sword with both flags give Items_name_sword; with no matching config the
				// raw id is the key.
				KeyConstructionConfig config = keysConstructionConfigs.Find(kcc => kcc.filename == textAsset.name);
				if (config != null) {
					if (config.addColumnNameToKey && !string.IsNullOrEmpty(columnName)) {
						keyName = string.Format("{0}_{1}", columnName, keyName);
					}
					if (config.addFilenameToKey) {
						keyName = string.Format("{0}_{1}", textAsset.name, keyName);
					}
				}
				
				if (onEachValue != null) onEachValue(keyName, value, textAsset);
			}
		}
	}
	
	#endregion

	#region Get
	
	public bool HasLocalizedString(string key, SystemLanguage lang = SystemLanguage.Unknown)
	{
		bool found = false;
		
		// using current system language
		if (lang == SystemLanguage.Unknown)
			lang = Application.systemLanguage;
		
		// has localized value
		if (locStrings.ContainsKey(key) && locStrings[key].ContainsKey(lang)) {
			found = true;
		}
		
		return found;
	}
	
	public string GetLocalizedString(string key, SystemLanguage lang = SystemLanguage.Unknown)
	{
		// using current system language
		if (lang == SystemLanguage.Unknown)
			lang = Application.systemLanguage;
		
		// get localized value
		string str;
		if (locStrings.ContainsKey(key)) {
			if (locStrings[key].ContainsKey(lang)) {
				// Stored text keeps literal backslash-n sequences, which become real line breaks
				// only here.
				str = locStrings[key][lang].Replace("\\n", string.Format("{0}", '\n'));
			} else {
				// Missing entries return a diagnostic string instead of null, so callers that must
				// tell the difference call HasLocalizedString first.
				str = string.Format("No translation for key:{0} in {1}", key, lang);
				Debug.Log(str);
			}
		} else {
			str = string.Format("No such key:{0}", key);
			Debug.Log(str);
		}
		
		return str;
	}
	
	#endregion
}
