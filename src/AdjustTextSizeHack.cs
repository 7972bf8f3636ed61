/*
 * On every frame, in edit mode too, scales the child Text, gives it the row's width divided by the
 * scale so its lines wrap at the row's edge, and reports the scaled preferred height to the
 * LayoutElement.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
[ExecuteInEditMode]
[RequireComponent(typeof(LayoutElement))]
public class AdjustTextSizeHack : MonoBehaviour {

    public float scale = 0;
    public TextAnchor alignment = TextAnchor.UpperCenter;
    void Update () {

        // A scale of 0 would divide by zero below, so it is stored as 1.
        if (scale == 0) scale = 1;

        var text = GetComponentInChildren<Text>();
        var layout = GetComponent<LayoutElement>();
        var rectTransform = GetComponent<RectTransform>();
        var textRectTransform = text.GetComponent<RectTransform>();
        text.transform.localScale = new Vector3(scale, scale, scale);
        textRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rectTransform.rect.width / scale);
        textRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, text.preferredHeight);
        text.alignment = alignment;
        layout.preferredHeight = text.preferredHeight * scale;
        
    }
}
