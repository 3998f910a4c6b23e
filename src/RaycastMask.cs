/*
 * Filters UI raycasts on an Image by the alpha of its sprite. The screen point becomes a
 * rect-local position, then a texel of the sprite's texture, and the hit is accepted only where
 * that texel's alpha is above zero.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// implement pixel mask for any Image
/// </summary>
[RequireComponent(typeof(Image), typeof(RectTransform))]
public class RaycastMask : MonoBehaviour, ICanvasRaycastFilter
{
    private Image image;
    private Sprite sprite;

	void Start()
	{
		image = GetComponent<Image>();
	}

    public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
    {
        sprite = image.sprite;
        RectTransform touchpadRt = (RectTransform)transform;
		Vector2 localPos;
		RectTransformUtility.ScreenPointToLocalPointInRectangle(touchpadRt, sp, eventCamera, out localPos);
		// Shifts from pivot-relative to bottom-left coordinates; with pivot 0.5 and width 200,
		// local x -100 becomes 0.
		Vector2 touchPadPos = new Vector2(localPos.x + touchpadRt.pivot.x * touchpadRt.rect.width, localPos.y + touchpadRt.pivot.y * touchpadRt.rect.height);

        Rect s = sprite.textureRect;
        Rect r = touchpadRt.rect;
        int u = 0;
        int v = 0;
        switch (this.image.type)
        {
            // Sliced images map the border bands one to one onto texels and stretch the centre
            // proportionally; border is left, bottom, right, top.
            case Image.Type.Sliced:
                Vector4 padding = sprite.border;
                if (touchPadPos.x < padding.x)
                    u = Mathf.FloorToInt(s.x + touchPadPos.x);
                else if (touchPadPos.x > r.width - padding.z)
                    u = Mathf.FloorToInt(s.x + s.width - (r.width - touchPadPos.x));
                else
                    u = Mathf.FloorToInt(s.x + padding.x + (touchPadPos.x - padding.x) / (r.width - padding.x - padding.z) * (s.width - padding.x - padding.z));
                if (touchPadPos.y < padding.y)
                    v = Mathf.FloorToInt(s.y + touchPadPos.y);
                else if (touchPadPos.y > r.height - padding.w)
                    v = Mathf.FloorToInt(s.y + s.height - (r.height - touchPadPos.y));
                else
                    v = Mathf.FloorToInt(s.y + padding.y + (touchPadPos.y - padding.y) / (r.height - padding.y - padding.w) * (s.height - padding.y - padding.w));
                break;
            // Other image types map the whole rect linearly onto the textureRect.
            default:
                u = Mathf.FloorToInt(s.x + s.width * touchPadPos.x / r.width);
                v = Mathf.FloorToInt(s.y + s.height * touchPadPos.y / r.height);
                break;
        }
        // GetPixel throws UnityException for an unreadable texture; the component then removes
        // itself and reports a miss.
        try
        {
            Color raycolor = sprite.texture.GetPixel(u, v);
            return raycolor.a > 0;
        }
        catch (UnityException)
        {
            Debug.LogError("Mask texture not readable, set your sprite to Texture Type 'Advanced' and check 'Read/Write Enabled'");
            Destroy(this);
            return false;
        }
    }
}
