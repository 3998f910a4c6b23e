/*
 * Keeps the player's local state in a JSON file named GlobalCache under
 * persistentDataPath/<platform>, read at Start and written by Save. Loading also chooses
 * Localizator.language: it uses a language stored in the cache, or otherwise picks one from the
 * system language. Until Load finds a file, state is null.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

public class Cache : SingletonMonoBehaviour<Cache> {
	#region public properties
	public State state;
	#endregion
	#region private properties
	List<SystemLanguage> localizedLanguages = new List<SystemLanguage> { SystemLanguage.English, SystemLanguage.Russian };
	#endregion
	#region protected MonoBehaviour methods
	void Start(){
		Load ();
	}
	#endregion

	public String GetCacheFilePath(){
		string platformDirectoryPath = Path.Combine (Application.persistentDataPath, Application.platform.ToString ());
		string cacheFilePath = Path.Combine (platformDirectoryPath, "GlobalCache");
		return cacheFilePath;
	}

	public void Save() {
		String data = JsonConvert.SerializeObject (state);
		var cacheFilePath = GetCacheFilePath ();
		// Creates the platform folder if needed, so Save works even on a first run before anything
		// else has written there.
		Directory.CreateDirectory (Path.GetDirectoryName (cacheFilePath));
		File.WriteAllText (cacheFilePath, data);
	}

	public void Load() {
		var cacheFilePath = GetCacheFilePath ();
		if (File.Exists (cacheFilePath)) {
			String data = File.ReadAllText (cacheFilePath);
			state = JsonConvert.DeserializeObject<State> (data);

			// A null state or a stored Afrikaans language is handled like having no cache, so the
			// language falls back to the system choice.
			if (state == null || state.language == SystemLanguage.Afrikaans) {
				if (localizedLanguages.Contains (Application.systemLanguage)) {
					Localizator.language = Application.systemLanguage;
				} else if (Application.systemLanguage == SystemLanguage.Ukrainian) {
					Localizator.language = SystemLanguage.Russian;
				} else {
					Localizator.language = SystemLanguage.English;
				}
			} else {
				Localizator.language = state.language;
			}
		} else {
			state = null;
			if (localizedLanguages.Contains (Application.systemLanguage)) {
				Localizator.language = Application.systemLanguage;
			} else if (Application.systemLanguage == SystemLanguage.Ukrainian) {
				Localizator.language = SystemLanguage.Russian;
			} else {
				Localizator.language = SystemLanguage.English;
			}
		}
	}

	/// <summary>
	/// Serialized whole to JSON by Save. Dates start at DateTime(0) until they are set.
	/// </summary>
	public class State {
		public bool cancelSync = false;
		public bool acceptSync = false;
		public string accessId;
		public string accessType = "unknown";
		public int playerId;
		public RateState rateState;
		public DateTime firstRunDate = new DateTime(0);
		public DateTime lastRateDate = new DateTime(0);
		public bool feedbackSended = false;
		public SystemLanguage language = SystemLanguage.English;
		public PersonalizedData personData = new PersonalizedData ();

		/// <summary>
		/// Moves one step along the rate prompts. DiscardForever has no case, so it stays
		/// unchanged.
		/// </summary>
		public void IncrementRateState() {
			switch (rateState) {
				case RateState.NotRated:
					rateState = RateState.DiscardFirstTime;
					break;
				case RateState.DiscardFirstTime:
					rateState = RateState.DiscardSecondTime;
					break;
				case RateState.DiscardSecondTime:
					rateState = RateState.DiscardForever;
					break;
			}
		}
	}

	public class PersonalizedData {
		public Gender gender;
		public int face;
		public string nick;
	}
}
