using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Spine.Unity;

/// <summary>
/// A fighter on the field: its Spine body, its HUDs, baloon and messages, health, rage and buffs.
/// Its animations play on track 0 of the body's AnimationState.
/// </summary>
[RequireComponent(typeof(Jump))]
public class Person : MonoBehaviour {
	public string token;
	public int? skinId;
	public int? faceId;
	public int Level;
	public int moveRange;
	public int rage;
	public int rageCoeff;
	public string AvatarURL;
	public bool Killed;
	/// <summary>
	/// True while the person waits off screen to jump onto the field.
	/// </summary>
	public bool landing;
	public RapidEffect rageAuraPermanent;
	public Action<Person> onDidJump;

	public SkeletonAnimation skeletonAnimation;
	public PersonHUD compactHudPrefab;
	public PersonHUD globalHudPrefab;
	public Baloon baloonPrefab;
	/// <summary>
	/// Width and height of the body in world units; the transform stands at the feet.
	/// </summary>
	public Vector2 bodySize = new Vector2(1f, 1.5f);

	public Baloon Baloon { get; private set; }
	public GameObject Messages { get; private set; }
	public PersonHUD CompactHUD { get; private set; }
	public PersonHUD GlobalHUD { get; private set; }

	int health;
	int maxHealth;
	string nickname;
	Jump jump;
	Dictionary<BattleItem, int> buffDurations = new Dictionary<BattleItem, int>();
	Dictionary<BattleItem, int> buffPowers = new Dictionary<BattleItem, int>();

	public int Health {
		get { return health; }
		set {
			health = value;
			UpdateHealthHuds();
		}
	}

	public int MaxHealth {
		get { return maxHealth; }
		set {
			maxHealth = value;
			UpdateHealthHuds();
		}
	}

	public string Nickname {
		get { return nickname; }
		set {
			nickname = value;
			GlobalHUD.SetNickname(value);
		}
	}

	public bool IsPlayer {
		get { return token == SingletonMonoBehaviour<Battle>.Instance.PlayerToken; }
	}

	public bool IsEnemy {
		get { return !IsPlayer; }
	}

	void Awake() {
		jump = GetComponent<Jump>();
		jump.onJumpIsOver = OnJumpIsOver;
		PlayAnimation("Idle", true);
	}

	void LateUpdate() {
		Vector3 overHead = GetWorldPositionOnBody(0.5f, 1f);
		CompactHUD.transform.position = overHead;
		Baloon.transform.position = overHead;
		Messages.transform.position = overHead;
	}

	#region Animation
	public Spine.TrackEntry PlayAnimation(string animationName, bool loop = false, Action<Person, Spine.AnimationState, Spine.Event, object> onEvent = null, object data = null) {
		Spine.TrackEntry entry = skeletonAnimation.state.SetAnimation(0, animationName, loop);
		if (onEvent != null) entry.Event += (state, trackIndex, e) => onEvent(this, state, e, data);
		return entry;
	}

	public Spine.TrackEntry AddAnimation(string animationName, bool loop) {
		return skeletonAnimation.state.AddAnimation(0, animationName, loop, 0);
	}

	public Spine.TrackEntry GetCurrentAnimationTrackEntry() {
		return skeletonAnimation.state.GetCurrent(0);
	}
	#endregion

	#region Buffs
	public bool HasBuff(BattleItem id) {
		return buffDurations.ContainsKey(id);
	}

	public void AddBuff(BattleItem id, int duration, int power) {
		UpdateBuff(id, duration, power);
	}

	public void UpdateBuff(BattleItem id, int duration, int power) {
		buffDurations[id] = duration;
		buffPowers[id] = power;
		CompactHUD.SetBuffIcon(id, duration, power);
		GlobalHUD.SetBuffIcon(id, duration, power);
	}

	void RemoveBuff(BattleItem id) {
		buffDurations.Remove(id);
		buffPowers.Remove(id);
		CompactHUD.RemoveBuffIcon(id);
		GlobalHUD.RemoveBuffIcon(id);
	}

	/// <summary>
	/// Called at the end of each battle step: a buff whose duration reaches 0 is removed.
	/// </summary>
	public void DecreaseBuffsDurations() {
		foreach (BattleItem id in buffDurations.Keys.ToList()) {
			int duration = buffDurations[id] - 1;
			if (duration <= 0) {
				RemoveBuff(id);
			} else {
				UpdateBuff(id, duration, buffPowers[id]);
			}
		}
	}

	public void RemoveAllBuffs() {
		foreach (BattleItem id in buffDurations.Keys.ToList()) {
			RemoveBuff(id);
		}
	}

	/// <summary>
	/// Effects still playing on the body go back to the pool.
	/// </summary>
	public void ReturnPermanentBuffEffectsToPool() {
		foreach (RapidEffect effect in GetComponentsInChildren<RapidEffect>()) {
			RapidEffectPool.Instance.ReturnEffect(effect);
		}
	}
	#endregion

	#region Health and rage
	public void ChangeHealth(int delta) {
		Health = Mathf.Clamp(health + delta, 0, maxHealth);
	}

	void UpdateHealthHuds() {
		CompactHUD.SetHealth(health, maxHealth);
		GlobalHUD.SetHealth(health, maxHealth);
	}

	public void SetRage(int rage, Action onComplete = null) {
		this.rage = rage;
		GlobalHUD.rageProgress.SetRage(rage, SingletonMonoBehaviour<Balance>.Instance.rageMaxValue);
		if (onComplete != null) onComplete();
	}

	public void SetRageCoeff(int rageCoeff) {
		this.rageCoeff = rageCoeff;
		GlobalHUD.rageProgress.SetRageMultiplierText(rageCoeff);
	}
	#endregion

	#region Body and position
	public Vector3 GetWorldPositionOnBody(float x, float y) {
		return transform.position + new Vector3((x - 0.5f) * bodySize.x, y * bodySize.y, 0);
	}

	public Vector3 GetCenterPosition() {
		return GetWorldPositionOnBody(0.5f, 0.5f);
	}

	/// <summary>
	/// The cell the person is attached to; a detached person (jumping, or after a shift) gets the
	/// nearest cell under its feet, or null off the field.
	/// </summary>
	public Cell GetCellUnderBody() {
		Cell attached = GetComponentInParent<Cell>();
		if (attached != null) return attached;

		Field field = SingletonMonoBehaviour<Field>.Instance;
		Vector3 feet = GetWorldPositionOnBody(0.5f, 0.2f);
		Cell nearest = null;
		float nearestDistance = float.MaxValue;
		foreach (Transform column in field.columnsTransform) {
			foreach (Transform cellTransform in column) {
				Vector3 delta = cellTransform.position - feet;
				float distance = new Vector2(delta.x, delta.y).magnitude;
				if (distance < nearestDistance) {
					nearestDistance = distance;
					nearest = cellTransform.GetComponent<Cell>();
				}
			}
		}
		float maxDistance = Mathf.Max(field.CellSizeInUnits.x, field.CellSizeInUnits.y);
		return nearestDistance <= maxDistance ? nearest : null;
	}

	public void Jump(Cell cell) {
		Cell from = GetComponentInParent<Cell>();
		if (from != null) from.DetachPerson(this);

		Vector3 target = cell.personAnchor.transform.TransformPoint(new Vector3(0, 0, -1));
		if (target.x < transform.position.x) OrientateToLeft();
		else if (target.x > transform.position.x) OrientateToRight();
		jump.StartJump(transform.position, target, cell);
	}

	void OnJumpIsOver(object data) {
		((Cell)data).AttachPerson(this);
		landing = false;
		if (onDidJump != null) onDidJump(this);
	}

	public void PutEffectOver(RapidEffect effect) {
		PutEffect(effect, 1);
	}

	public void PutEffectUnderneath(RapidEffect effect) {
		PutEffect(effect, -1);
	}

	/// <summary>
	/// The effect's draw order follows the person's, one step above or below it.
	/// </summary>
	void PutEffect(RapidEffect effect, int offset) {
		LayerOrderSorter sorter = GetComponent<LayerOrderSorter>();
		if (sorter != null && effect.Sorter != null) {
			effect.Sorter.SetParentSorter(sorter, offset);
		}
	}

	public void Show() {
		skeletonAnimation.gameObject.SetActive(true);
	}

	public void Hide() {
		skeletonAnimation.gameObject.SetActive(false);
	}

	public void OrientateToLeft() {
		SetFacing(-1f);
	}

	public void OrientateToRight() {
		SetFacing(1f);
	}

	public void OrientateToOpponent() {
		Battle battle = SingletonMonoBehaviour<Battle>.Instance;
		Person opponent = IsPlayer ? battle.GetEnemy() : battle.GetPlayer();
		if (opponent.transform.position.x < transform.position.x) OrientateToLeft();
		else OrientateToRight();
	}

	void SetFacing(float direction) {
		Vector3 scale = skeletonAnimation.transform.localScale;
		scale.x = Mathf.Abs(scale.x) * direction;
		skeletonAnimation.transform.localScale = scale;
	}

	/// <summary>
	/// The skin follows the gender (skinId 2 is female) and the face.
	/// </summary>
	public void UpdateSkin() {
		skeletonAnimation.skeleton.SetSkin(string.Format("{0}_{1}", skinId == 2 ? "female" : "male", faceId.HasValue ? faceId.Value : SingletonMonoBehaviour<Balance>.Instance.GetDefaultFaceId()));
	}
	#endregion

	#region HUDs
	public void CreateCompactHud() {
		CompactHUD = Instantiate(compactHudPrefab);
		CompactHUD.transform.SetParent(SingletonMonoBehaviour<BattleUI>.Instance.compactHuds, false);
	}

	public void CreateGlobalHud() {
		GlobalHUD = Instantiate(globalHudPrefab);
		GlobalHUD.transform.SetParent(SingletonMonoBehaviour<BattleUI>.Instance.globalHuds, false);
	}

	/// <summary>
	/// The baloon starts hidden; Baloon.Show turns it on.
	/// </summary>
	public void CreateBaloon() {
		Baloon = Instantiate(baloonPrefab);
		Baloon.transform.SetParent(SingletonMonoBehaviour<BattleUI>.Instance.baloons, false);
		Baloon.gameObject.SetActive(false);
	}

	public void CreateMessages() {
		Messages = new GameObject("Messages");
		Messages.transform.SetParent(SingletonMonoBehaviour<BattleUI>.Instance.personsPopupMessages, false);
	}
	#endregion

	/// <summary>
	/// The HUDs, baloon and messages live under the battle UI, so they go with the person.
	/// </summary>
	void OnDestroy() {
		if (CompactHUD != null) Destroy(CompactHUD.gameObject);
		if (GlobalHUD != null) Destroy(GlobalHUD.gameObject);
		if (Baloon != null) Destroy(Baloon.gameObject);
		if (Messages != null) Destroy(Messages);
	}
}
