using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;


public class PlaneCanvasRayCaster : GraphicRaycaster
{
    /// <summary>
    /// A special implementation of a RayCaster which can be used to manually create 'Screen Space' canvases which are actually placed in the world.
    /// What is done in this instance is the calculation is done from the raycast to a plane, to transform the input into a space which the canvas can use
    /// (and then the original functionality of the raycast is used)
    /// </summary>
    public bool SelectablesOnly = true;
    public float distanceToElements = 100f;
    public List<BaseRaycaster> topRaycasters;
    public GameObject testObject;
    public Camera viewCamera;
    public Vector3 topLeft;
    public Vector3 topRight;
    public Vector3 bottomRight;
    public List<Transform> referenceObjects;
    private Plane plane;
    private Canvas m_SSCanvas;
    public List<GameObject> topLevelObjects;


    static readonly List<Graphic> s_RaycastResults = new List<Graphic>();

    private Canvas canvas
    {
        get
        {
            if (m_SSCanvas != null)
                return m_SSCanvas;

            m_SSCanvas = GetComponent<Canvas>();

            return m_SSCanvas;
        }
    }

    protected override void Start()
    {
        plane = new Plane(topLeft, topRight, bottomRight);
        base.Start();
    }

    private void UpdateReferencePlane()
    {
        topLeft = referenceObjects[0].position;
        topRight = referenceObjects[1].position;
        bottomRight = referenceObjects[2].position;
        plane = new Plane(topLeft, topRight, bottomRight);
    }

    private void RaycastAgainstPlane(PointerEventData eventData, List<RaycastResult> resultAppendList)
    {
        if (referenceObjects != null && referenceObjects.Count >= 3) {
            UpdateReferencePlane();
        }

        if (canvas == null)
            return;

        var canvasRect = canvas.gameObject.GetComponent<RectTransform>();

        var canvasSize = new Vector2(canvasRect.rect.width, canvasRect.rect.height);

        var ray = viewCamera.ScreenPointToRay(eventData.position);

        float distToPlane;
        if (!plane.Raycast(ray, out distToPlane)) { // no intersection
            return;
        }

        var hit = ray.GetPoint(distToPlane);

        float hitDot = Vector3.Dot(hit - topLeft, (topRight - topLeft).normalized);
        float hitDot2 = Vector3.Dot(hit - topRight, (bottomRight - topRight).normalized);
        float widthSqr = (topRight - topLeft).magnitude;
        float heightSqr = (bottomRight - topRight).magnitude;

        var scaledPosition = new Vector2(hitDot / widthSqr - .5f, .5f - hitDot2 / heightSqr);
        if (scaledPosition.x < -.5f || scaledPosition.x > .5f || scaledPosition.y < -.5f || scaledPosition.y > .5f) { // outside of view
            return;
        }

        scaledPosition = new Vector2(scaledPosition.x * canvasSize.x, scaledPosition.y * canvasSize.y);

        if (testObject != null) {
            testObject.transform.localPosition = scaledPosition;
        }

        s_RaycastResults.Clear();

        IList<Graphic> graphics = GraphicRegistry.GetGraphicsForCanvas(canvas);

        var testPoint = canvasRect.TransformPoint(scaledPosition);

        var worldCorners = new Vector3[4];

        for (int i = 0; i < graphics.Count; ++i)
        {
            Graphic graphic = graphics[i];

            // -1 means it hasn't been processed by the canvas, which means it isn't actually drawn
            if (graphic.depth == -1)
                continue;

            graphic.rectTransform.GetWorldCorners(worldCorners);

            // check if point exists within rectangle
            var x1 = worldCorners[0].x;
            var x2 = worldCorners[0].x;
            var y1 = worldCorners[0].y;
            var y2 = worldCorners[0].y;

            for (int j = 1; j <= 3; j++) {
                if (worldCorners[j].x < x1)
                    x1 = worldCorners[j].x;
                if (worldCorners[j].x > x2)
                    x2 = worldCorners[j].x;
                if (worldCorners[j].y < y1)
                    y1 = worldCorners[j].y;
                if (worldCorners[j].y > y2)
                    y2 = worldCorners[j].y;
            }

            // check bounds
            if (testPoint.x >= x1 && testPoint.x <= x2 && testPoint.y >= y1 && testPoint.y <= y2) {
                s_RaycastResults.Add(graphic);
            }
        }

        // NOTE: apparently this is needed to sort by depth, otherwise sorted by depth (the graphics are sorted earlier by an elements index in their parent (well it is complicated but you get the idea))
        s_RaycastResults.Sort((g1, g2) => g2.depth.CompareTo(g1.depth));

        for (var i = 0; i < s_RaycastResults.Count; ++i)
        {
            var go = s_RaycastResults[i].gameObject;

            var castResult = new RaycastResult
            {
                gameObject = go,
                module = this,
                distance = distanceToElements,
                index = resultAppendList.Count,
                depth = s_RaycastResults[i].depth
            };
            resultAppendList.Add(castResult);
        }
    }

    //http://answers.unity3d.com/questions/1017642/custom-graphicraycaster-with-multiple-cameras.html
    public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
    {
        foreach (var topObject in topLevelObjects) {
            if (topObject.activeSelf) {
                // this means it is blocked
                return;
            }
        }

        if (topRaycasters != null) {
            int countBefore = resultAppendList.Count;
            foreach (var raycaster in topRaycasters) {
                raycaster.Raycast(eventData, resultAppendList);
                if (resultAppendList.Count > countBefore) {
                    return;
                }
            }
        }

        var intermediateResults = new List<RaycastResult>();
        RaycastAgainstPlane(eventData, intermediateResults);

        foreach (var result in intermediateResults) {
            var selectable = result.gameObject.GetComponent<Selectable>();
            if (selectable || !SelectablesOnly) {
                resultAppendList.Add(result);
            }
        }
    }
}
