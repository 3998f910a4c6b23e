/*
 * Declares an empty MonoBehaviour, so the component adds no behaviour of its own to its object.
 */
using UnityEngine;

public class TutorialTip : MonoBehaviour
{
}
