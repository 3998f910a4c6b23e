/*
 * Moves a UI icon of a battle item between two points over totalTime, at constant speed and then
 * decelerating, and destroys itself on arrival. On destruction it re-shows and re-enables the
 * animator of the item attached to its target cell. Init sets the icon and target, Fly starts the
 * motion, and Update advances it each frame.
 */
using UnityEngine;
using UnityEngine.UI;

public class FlyingItem : MonoBehaviour
{
    public float totalPath = 1f;
    public float decelerationPoint = 0.75f;
    public float decelerationTime = 0.5f;

    public float totalTime = 1f;

    public Image icon;

    private Vector3 source;
    private Vector3 destination;

    private bool needsToFly;

    private float timePassed;

    private float speed;
    private float deceletation;

    private float path;

    private Cell aim;

    private bool needShine;

    public void Init(BattleItem itemId, Cell aim, bool needShine)
    {
        icon.sprite = SingletonMonoBehaviour<SpriteCollection>.Instance.GetSprite(((int)itemId).ToString());
        this.aim = aim;
        this.needShine = needShine;
    }

    public void Fly(Vector3 from, Vector3 to)
    {
        timePassed = 0f;
        path = 0f;
        source = from;
        destination = to;
        needsToFly = true;

        // Chosen so speed reaches 0 at totalTime and the path ends at totalPath: a = totalPath /
        // (D*T - D²/2) and v = a*D. Example: T 1, D 0.5 and totalPath 1 give a ≈ 2.67 and v ≈
        // 1.33, so the path is 0.67 at 0.5 s and 1 at 1 s.
        deceletation = totalPath / (decelerationTime * totalTime - (decelerationTime * decelerationTime) / 2f);
        speed = deceletation * decelerationTime;
    }

    void Update()
    {
        if (needsToFly)
        {
            timePassed += Time.deltaTime;
            if (timePassed < totalTime)
            {
                if (timePassed > (totalTime - decelerationTime))
                {
                    path = speed * timePassed - deceletation * (timePassed - (totalTime - decelerationTime)) * (timePassed - (totalTime - decelerationTime)) / 2;
                }
                else
                    path = speed * timePassed;
            }
            else
            {
                needsToFly = false;
                path = 1f;
            }
            transform.position = Vector3.Lerp(source, destination, path);
            if (!needsToFly)
                Destroy(this.gameObject);
        }
    }

    void OnDestroy()
    {
        // Show item under
        aim.AttachedItem.gameObject.SetActive(true);
        aim.AttachedItem.GetComponent<Animator>().enabled = true;
    }
}
