using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Gender step of quick registration; Next stays disabled until Male or Female is chosen.
/// </summary>
public class QuickRegistrationGenderWindow : Window {
	public TouchButton nextButton;
	private Gender selectedGender;
	public GameObject maleTick;
	public GameObject femaleTick;
	public GameObject closeButton;
	

	public override void OnOpen() {
		base.OnOpen();
		SingletonMonoBehaviour<Audio.AudioService>.Instance.Play ("show_popup");
	}

	public void Init(Gender gender) {
		nextButton.Interactable = true;
		if (Balance.Instance.IsTutorialActive && Player.Instance.state.selfInfo.finishedTutorMissions.Count == 4) {
			closeButton.SetActive (false);
		} else {
			closeButton.SetActive (true);
		}

		selectedGender = gender;
		switch (gender) {
		case Gender.Unknown:
			nextButton.Interactable = false;
			maleTick.SetActive (false);
			femaleTick.SetActive (false);
			break;
		case Gender.Male:
			nextButton.Interactable = true;
			maleTick.SetActive (true);
			femaleTick.SetActive (false);
			break;
		case Gender.Female:
			nextButton.Interactable = true;
			maleTick.SetActive (false);
			femaleTick.SetActive (true);
			break;
		}
	}

	public void OnGenderSelected(int gender) {
		// The int comes from the UI and is cast without checks; a value outside the Gender enum
		// matches no case and leaves the ticks unchanged.
		Init ((Gender)gender);
	}

	public void OnNextClicked() {
		// The gender is saved before the avatar window opens, because its Init picks the sprite
		// set from the cached gender.
		Cache.Instance.state.personData.gender = selectedGender;
		Cache.Instance.Save ();

		QuickRegistrationAvatarWindow w = SingletonMonoBehaviour<WindowManager>.Instance.Open<QuickRegistrationAvatarWindow> ();
		w.Init ();
		Close ();
	}
}
