/*
 * Builds a support email from localized texts, the player id and device details, then opens the
 * Android share chooser with it through the Android Java bridge.
 */
using UnityEngine;
using System.Text;

public class Supporter : MonoBehaviour
{
	public void SendMailToSupport()
	{
		string header = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("support_header", Localizator.language);
		string subject = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("support_subject", Localizator.language);
		string message = SingletonMonoBehaviour<LocalizedStrings>.Instance.GetLocalizedString("support_message", Localizator.language);
		string email = SingletonMonoBehaviour<Balance>.Instance.GetSupportAdress();

		// The subject is the localized subject, player id, platform and bundle identifier, each
		// followed by a space.
		StringBuilder sb = new StringBuilder();
		sb.Append (subject);
		sb.Append (" ");
		sb.Append (SingletonMonoBehaviour<Player>.Instance.id);
		sb.Append (" ");
		sb.Append (Application.platform);
		sb.Append (" ");
		sb.Append (Application.bundleIdentifier);
		sb.Append (" ");

		// The body has one labeled line each for device, system, app version, user id and
		// language, followed by the localized support message.
		StringBuilder sb1 = new StringBuilder();
		sb1.Append ("\nDevice : ");
		sb1.Append (SystemInfo.deviceModel);
		sb1.Append ("\nSystem : ");
		sb1.Append (SystemInfo.operatingSystem);
		sb1.Append ("\nVersion : ");
		sb1.Append (SingletonMonoBehaviour<App>.Instance.VersionFullString);
		sb1.Append ("\nUser Id : ");
		sb1.Append (SingletonMonoBehaviour<Player>.Instance.id);
		sb1.Append ("\nLanguage : ");
		sb1.Append (Localizator.language);
		sb1.Append ("\n");
		sb1.Append (message);
		sb1.Append ("\n");
		Share (header, sb.ToString(), email, sb1.ToString());
	}

	public void Share (string header, string subject, string email, string message)
	{
		AndroidJavaClass intentClass = new AndroidJavaClass ("android.content.Intent");
		AndroidJavaObject intentObject = new AndroidJavaObject ("android.content.Intent");
		// Each of these Java calls returns the intent, so Call<AndroidJavaObject> is used even
		// where the result is ignored.
		intentObject.Call<AndroidJavaObject> ("setAction", intentClass.GetStatic<string> ("ACTION_SEND"));
		intentObject.Call<AndroidJavaObject> ("putExtra", intentClass.GetStatic<string> ("EXTRA_TEXT"), message);
		// The recipient goes in as a one-element string array, which is how the email extra takes
		// addresses.
		intentObject.Call<AndroidJavaObject> ("putExtra", intentClass.GetStatic<string> ("EXTRA_EMAIL"), new string[] { email });
		intentObject.Call<AndroidJavaObject> ("putExtra", intentClass.GetStatic<string> ("EXTRA_SUBJECT"), subject);
		intentObject.Call<AndroidJavaObject> ("setType", "plain/text");

		AndroidJavaClass unity = new AndroidJavaClass ("com.unity3d.player.UnityPlayer");
		AndroidJavaObject currentActivity = unity.GetStatic<AndroidJavaObject> ("currentActivity");
		// The chooser, titled with header, lets the user pick the app and is started from Unity's
		// current activity.
		AndroidJavaObject chooser = intentClass.CallStatic<AndroidJavaObject> ("createChooser", intentObject, header);
		currentActivity.Call ("startActivity", chooser);
	}
}
