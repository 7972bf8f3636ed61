using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using UnityEngine.EventSystems;


/// <summary>
/// What this does is really just catch any raycasts and call ignore the selectables 
/// (this is useful to still allow clicking on a background button and on the main menu)
/// </summary>
public class BackgroundRayCaster : GraphicRaycaster
{
    public List<BaseRaycaster> topRaycasters;

    public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
    {
        if (topRaycasters != null) {
            foreach (var raycaster in topRaycasters) {
                raycaster.Raycast(eventData, resultAppendList);
                if (resultAppendList.Count > 0) {
                    return;
                }
            }
        }
        base.Raycast(eventData, resultAppendList);
    }
}
