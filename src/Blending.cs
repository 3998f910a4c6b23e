/*
 * Blends this Image's material every frame from an Animator float parameter, passing it as the
 * shader's "_Blending" value, with a fixed "_BlendColor".
 */
using UnityEngine;
using UnityEngine.UI;

public class Blending : MonoBehaviour
{
	public Material material;
	public Animator animator;
	public string blendingParamaterName;
	private Image image;
	public bool copyMaterial = true;
	public Color blendColor = Color.white;

	void Awake() 
	{
		image = GetComponent<Image>();
		// A copied material gives each image its own blend value; sharing the asset would make
		// every user blend together.
		image.material = copyMaterial ? new Material(material) : material; 
		image.material.SetColor("_BlendColor", blendColor); 
	}

	void Update()
	{
		var blending = animator.GetFloat(blendingParamaterName);
		
		image.material.SetFloat("_Blending", blending); 
	}
}
