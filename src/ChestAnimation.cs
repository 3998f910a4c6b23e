/*
 * Passes the chest animation's finish call on to the chest window.
 */
using UnityEngine;

public class ChestAnimation : MonoBehaviour {

  public OpenChestWindow openChestWindow;

  public void OnChestAnimationFinished()
  {
    this.openChestWindow.OnChestAnimationFinished();
  }
}
