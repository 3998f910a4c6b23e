using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Avatar picker for quick registration; it reuses the toggles across openings and renames them to
/// load the sprites for the saved gender.
/// </summary>
public class QuickRegistrationAvatarWindow : Window {
	[SerializeField]
	private Transform container;
	[SerializeField]
	private ToggleGroup toggleGroup;
	[SerializeField]
	private GameObject avatarPrefab;
	[SerializeField]
	private TouchButton nextButton;
	[SerializeField]
	private TouchButton backButton;

	public GameObject closeButton;

	private List<Toggle> toggles = new List<Toggle>();
	private int currentFaceId = 1;

	public static int MAX_FACE_COUNT = 10;

	public override void OnOpen() {
		base.OnOpen();
		SingletonMonoBehaviour<Audio.AudioService>.Instance.Play ("show_popup");
	}

	public void Init() {
		// The close button is hidden only while the tutorial is active and exactly four tutorial
		// missions are finished.
		if (Balance.Instance.IsTutorialActive && Player.Instance.state.selfInfo.finishedTutorMissions.Count == 4) {
			closeButton.SetActive (false);
		} else {
			closeButton.SetActive (true);
		}

		// Create missing avatar instances
		for (int i = toggles.Count; i < MAX_FACE_COUNT; ++i) {
			GameObject avatarObj = Instantiate (avatarPrefab);
			avatarObj.transform.SetParent (container, false);
			avatarObj.SetActive (true);
			Toggle toggle = avatarObj.GetComponent <Toggle> ();
			toggle.group = toggleGroup;
			toggle.isOn = false;
			toggle.onValueChanged.AddListener(FaceSelected);
			toggles.Add(toggle);
		}

		for (int i = 0; i < toggles.Count; i++) {
			// With Gender.Unknown the names stay as they are, and the sprite is loaded from
			// whatever name the toggle already has.
			switch (Cache.Instance.state.personData.gender) {
			case Gender.Male:
				toggles [i].name = string.Format ("AvatarBlue_m_{0}", i + 1);
				break;
			case Gender.Female:
				toggles [i].name = string.Format ("AvatarBlue_f_{0}", i + 1);
				break;
			}
			Image image = toggles [i].transform.Find ("Background").GetComponent <Image> ();
			image.sprite = Resources.Load<Sprite> ("Avatars/" + toggles [i].name);
		}
	}

	public void FaceSelected(bool value) {
		if (value) {
			nextButton.Interactable = true;

			Toggle selectedToggle = toggles.Find ((Toggle i) => {
				return i.isOn;
			});

			currentFaceId = toggles.IndexOf (selectedToggle);
			// The face id is 1-based; if no toggle is found it falls back to 1.
			currentFaceId = currentFaceId != -1 ? currentFaceId + 1 : 1;
		}
	}

	public void OnNextButtonClicked () {
		// Saves the face before moving on, so Back from the next window still finds it in the
		// cache.
		Cache.Instance.state.personData.face = currentFaceId;
		Cache.Instance.Save ();

		QuickRegistrationWindow w = SingletonMonoBehaviour<WindowManager>.Instance.Open<QuickRegistrationWindow> ();
		w.Init ();
		Close ();
	}

	public void OnBackButtonClicked () {
		QuickRegistrationGenderWindow w = SingletonMonoBehaviour<WindowManager>.Instance.Open<QuickRegistrationGenderWindow> ();
		w.Init (Cache.Instance.state.personData.gender);
		Close ();
	}
}
