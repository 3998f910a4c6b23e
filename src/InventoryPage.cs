/*
 * Page with a scalable stones background and an empty Init, so it builds no content.
 */
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json.Linq;

public class InventoryPage : SingletonMonoBehaviour<InventoryPage>, IPage
{
    public Text commingSoon;

    public Transform stonesBack;

    public Transform GetScalableBack()
    {
        return stonesBack;
    }

    public void Init()
    {

    }
}
