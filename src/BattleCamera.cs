/*
 * Shakes the camera from animator parameters: FixedUpdate reads XOffset and YOffset, and
 * LateUpdate sets the position to the stored initial point plus that offset.
 */
using UnityEngine;

public class BattleCamera : SingletonMonoBehaviour<BattleCamera> {
	public Animator animator;

	private Vector3 initPosition;
	private Vector3 currentOffset = Vector3.zero;

	protected override void Awake() {
		base.Awake();

		initPosition = transform.position;
	}

	/// <summary>
	/// LateUpdate rewrites the position every frame, so any other camera move is lost unless it is
	/// stored here.
	/// </summary>
	public void RememberCurrentPositionAsInitial() {
		initPosition = transform.position;
	}

	public Vector3 GetCurrentQuakeOffset() {
		return currentOffset;
	}

	/// <summary>
	/// The trigger name is the enum value's text.
	/// </summary>
	public void Quake(Quake quake) {
		string triggerName = quake.ToString();
		animator.SetTrigger(triggerName);
	}

	private void FixedUpdate () {
		float x = animator.GetFloat("XOffset");
		float y = animator.GetFloat("YOffset");
		currentOffset = new Vector3(x,y,0);
	}
	
	private void LateUpdate() {
		transform.position = initPosition + currentOffset;
	}
}
