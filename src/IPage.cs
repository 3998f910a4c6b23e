/*
 * A page with an Init step and a transform for scaling its back.
 */
using UnityEngine;

public interface IPage {
	void Init();
	Transform GetScalableBack();
}
