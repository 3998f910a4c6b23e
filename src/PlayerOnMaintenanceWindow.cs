using UnityEngine.UI;
using UnityEngine;
using Audio;

/// <summary>
/// Shown when the player is on maintenance; the only way out is quitting the game.
/// </summary>
public class PlayerOnMaintenanceWindow : Window {

	public override void OnOpen() {
		base.OnOpen();
		SingletonMonoBehaviour<AudioService>.Instance.Play("show_popup");
	}

	public void Init() {
		
	}
		
	public void OnQuitGame() {
		Application.Quit ();
	}
}
