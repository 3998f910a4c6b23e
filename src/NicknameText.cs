/*
 * Holds a UI Text reference; its lifecycle methods are empty.
 */
using UnityEngine;
using UnityEngine.UI;

public class NicknameText : MonoBehaviour
{
	public Text text;

	void Awake()
	{

	}

	void Start()
	{

	}

	void Update()
	{

	}
}
