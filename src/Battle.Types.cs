/*
 * Nested data types for the battle controller. One is a debug record of a single health change.
 * Two hold an influence and its epicentre together with the JSON they came from. The last is a
 * tutorial hint whose key can be randomised.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimpleJSON;

public partial class Battle : SingletonMonoBehaviour<Battle> {
	/// <summary>
	/// Record of one health change. For delta -10, corrects {1:5, 2:-3} and result 40, ToString
	/// gives "from &lt;step&gt; by &lt;item&gt; value: -10 (1:5,2:-3) = 40".
	/// </summary>
	private class HealthChangesShot {
		public int turnId;
		public BattleStep step;
		public BattleItem influenceId;
		public int delta;
		public int result;
		public Dictionary<int, int> corrects;

		public override string ToString() {
			string correctsString = string.Empty;
			// A null corrects map leaves that part of the line empty. Otherwise the counter adds
			// commas between entries and closes the bracket after the last one.
			if (corrects != null) {
				correctsString = "(";
				int i = 0;
				foreach(KeyValuePair<int, int> correct in corrects) {
					string modeString = string.Format("{0}:{1}", correct.Key, correct.Value);
					correctsString += modeString;

					i++;
					if (i != corrects.Count) {
						correctsString += ",";
					}
					else {
						correctsString += ")";
					}
 				}
			}
			string debugString = string.Format(
				"from {0} by {1} value: {2} {3} = {4}",
				step,
				influenceId,
				delta,
				correctsString,
				result
			);
			return debugString;
		}
	}

	public class InfluenceEpicenter {
		public Influence influence;
		public PointXY coords;
		public Cell cell;
		public JObject jEpicenter;
		public JArray jTargets;
	}

	public class Influence {
		public BattleStep step;
		public string token;
		public Person person;
		public Cell personCell;
		public BattleItem id;
		public bool rageAppliedAndUpgraded;
		public JObject jInfluence;
	}

	public class TutorialReplica {
		public enum Type {OutTimeOrSkipped, Manual};
		private string key;
		public Type type;
		public int randomRange;
		public float timeToWait;

		public TutorialReplica(string key, Type type, int randomRange = -1, float timeToWait = 4f) {
			this.key = key;
			this.type = type;
			this.randomRange = randomRange;
			this.timeToWait = timeToWait;
		}

		public string GetKey() {
			// With randomRange 3, Random.Range(1, 3) yields 1 or 2 because the upper bound is
			// excluded, and that number fills {0}. Values below 2 return the key unchanged.
			string resultKey = randomRange >= 2 ? string.Format(key, Random.Range(1, randomRange)) : key;

			return resultKey;
		}
	}
}
