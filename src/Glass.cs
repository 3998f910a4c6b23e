/*
 * Empty marker component that makes Unity add a RawImage and a RectTransform.
 */
using UnityEngine;

[RequireComponent (typeof(UnityEngine.UI.RawImage))]
[RequireComponent (typeof(RectTransform))]
public class Glass : MonoBehaviour {
}
