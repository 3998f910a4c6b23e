/*
 * Creates UI attention animations and cell items from prefabs and exposes shared sprite materials.
 * It keeps a reference to the canvas tagged UICanvas, looked up on Awake and again whenever Unity
 * reports a scene load, and uses it as the parent for animations.
 */
using UnityEngine;
public class Factory : SingletonMonoBehaviour<Factory>
{
    public GameObject battlePersonPrefab;
    public GameObject cellItemPrefab;   
    public GameObject attentionAnimationPrefab;
    public Material grayScaledSpriteMaterial;
    public Material blueSpriteMaterial;
    public Material redSpriteMaterial;
    public Material commonSpriteMaterial;
    private GameObject canvasGo;

    protected override void Awake()
    {
        base.Awake();
        // Called here so the canvas is also looked up at startup, not only when Unity reports a
        // scene load.
        OnLevelWasLoaded(0);
    }

    void OnLevelWasLoaded(int level)
    {
       
         canvasGo = GameObject.FindWithTag("UICanvas");
    }
	
    public GameObject CreateAttentionAnimation(Vector3 targetPosition)
    {
        GameObject animation = Instantiate(attentionAnimationPrefab);
        // worldPositionStays false keeps the prefab's local layout under the canvas.
        // SetAsLastSibling then draws it on top of earlier siblings, and the position is set last,
        // in world space.
        animation.transform.SetParent(canvasGo.transform, false);
        animation.transform.SetAsLastSibling();
        animation.transform.position = targetPosition;

        return animation;
    }

    public Item CreateCellItem(int id)
    {
        GameObject itemGo = Instantiate(cellItemPrefab);
        Item item = itemGo.GetComponent<Item>();
        // The int is cast to BattleItem with no range check.
        item.Id = (BattleItem)id;
        return item;
    }
}
