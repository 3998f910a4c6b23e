/*
 * A map tab badge that shows a number of finished quests, or is hidden.
 */
using UnityEngine;
using UnityEngine.UI;


public class MapPageTabSign : MonoBehaviour
{
	public Image back;
	public Text signText;

	void Start ()
	{
	
	}


    void Hide()
    {
        back.gameObject.SetActive(false);
    }



    void SetFinishedQuest(int finishedQuests)
    {
        back.gameObject.SetActive(true);
        signText.text = finishedQuests.ToString();
    }
}
