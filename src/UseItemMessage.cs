/*
 * Holds two Formatter references and an extra Text for an item-use message.
 */
using UnityEngine;
using UnityEngine.UI;

public class UseItemMessage : MonoBehaviour
{
	public Formatter buffFormatter;
	public Formatter verticalFormatter;
	public Text additionalText;
}
