/*
 * Lets a UI click hit the Image only where the sprite pixel under the pointer has nonzero alpha.
 * The canvas raycaster calls IsRaycastLocationValid, which turns the screen point into a point
 * measured from the rect's bottom-left corner, maps it to a texel of the sprite's texture and
 * reads its alpha. The sprite is reread on every call, so sprite swaps are followed.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
[RequireComponent(typeof(RectTransform))]
public class RaycastMask : MonoBehaviour, ICanvasRaycastFilter
{
    private Image _image;
    private Sprite _sprite;

    private void Start()
    {
        _image = GetComponent<Image>();
    }
       
    public bool IsRaycastLocationValid (Vector2 sp, Camera eventCamera)
    {
        _sprite = _image.sprite;
       
        var rt = transform as RectTransform;

            
        Vector2 local;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            transform as RectTransform,
            sp,
            eventCamera,
            out local);
       
        // Local coordinates are relative to the pivot, so adding pivot times size moves the origin
        // to the bottom-left corner: pivot (0.5, 0.5) on a 200x100 rect maps local (0, 0) to (100,
        // 50).
        var pivotedPoint = local + new Vector2(rt.pivot.x * rt.rect.width, rt.pivot.y * rt.rect.height);

        var spriteRect = _sprite.textureRect;
        var rect = rt.rect;

        int x = 0;
        int y = 0;
        switch (_image.type)
        {
            case Image.Type.Sliced:
                var border = _sprite.border;
                if (pivotedPoint.x < border.x)
                {
                    x = Mathf.FloorToInt(spriteRect.x + pivotedPoint.x);
                }
                else
                {
                    if (pivotedPoint.x > rect.width - border.z)
                    {
                        x = Mathf.FloorToInt(spriteRect.x + spriteRect.width - (rect.width - pivotedPoint.x));
                    }
                    else
                    {
                        // The borders map one unit to one texel, while the stretched middle of the
                        // rect is scaled onto the middle of the sprite.
                        x = Mathf.FloorToInt(spriteRect.x + border.x + (pivotedPoint.x - border.x) / (rect.width - border.x - border.z) * (spriteRect.width - border.x - border.z));
                    }
                }
                if (pivotedPoint.y < border.y)
                {
                    y = Mathf.FloorToInt(spriteRect.y + pivotedPoint.y);
                }
                else
                {
                    if (pivotedPoint.y > rect.height - border.w)
                    {
                        y = Mathf.FloorToInt(spriteRect.y + spriteRect.height - (rect.height - pivotedPoint.y));
                    }
                    else
                    {
                        y = Mathf.FloorToInt(spriteRect.y + border.y + (pivotedPoint.y - border.y) / (rect.height - border.y - border.w) * (spriteRect.height - border.y - border.w));
                    }
                }
                break;
            default:
            case Image.Type.Simple:
                // The fraction of the rect's width and height is applied to the sprite's texture
                // rectangle.
                x = Mathf.FloorToInt(spriteRect.x + spriteRect.width * pivotedPoint.x / rect.width);
                y = Mathf.FloorToInt(spriteRect.y + spriteRect.height * pivotedPoint.y / rect.height);
                break;
        }
        
        try
        {
            // GetPixel throws on an unreadable texture, so this click returns false and the
            // component removes itself.
            var color = _sprite.texture.GetPixel(x, y);
            return color.a > 0;
        }
        catch (UnityException)
        {
            Debug.LogError("Mask texture not readable, set your sprite to Texture Type 'Advanced' and check 'Read/Write Enabled'");
            Destroy(this);
            return false;
        }       
    }
}
