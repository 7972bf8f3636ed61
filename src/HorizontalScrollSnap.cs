/*
 * Snaps a horizontal ScrollRect to whole pages. Start builds one local position per page for
 * ScrollerContents and wires the optional arrows to ScrollPages. OnDrag records where a drag
 * began. DragEnd then asks FindBestTarget for a page and sets m_Lerp, so Update eases the contents
 * there. Update also keeps only pages within one pageWidth of the contents active, and shows or
 * pulses the arrows. m_Positions is built only in Start when Screens > 0, and Update, ScrollPages
 * and GetCurrentPage all read it.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

[RequireComponent(typeof(ScrollRect))]
public class HorizontalScrollSnap : MonoBehaviour{

    [Tooltip("how many screens or pages are there within the content")]
    public int Screens = 1;

    [Tooltip("which screen or page to start on")]
    public int StartingScreen = 1;

    [Tooltip("Page width")]
    public int pageWidth = 1080;
    
    [Tooltip("the container the screens or pages belong to")]
    public Transform ScreensContainer;

    [Tooltip("the scroller contents (may be the same)")]
    public Transform ScrollerContents;

    [Tooltip("Left arrow graphic (optional)")]
    public Transform leftArrow;

    [Tooltip("Right arrow graphic (optional)")]
    public Transform rightArrow;


    /// <summary>
    /// Rest position of the contents for each page. Index 0 is the contents' starting position, and
    /// each later page lies pageWidth further to the left.
    /// </summary>
    private List<Vector3> m_Positions;
    
    private ScrollRect m_ScrollRect;

    /// <summary>
    /// While m_Lerp is true, Update eases the contents toward m_LerpTarget. It is cleared within
    /// 0.1 units of the target, or when OnDrag starts a drag.
    /// </summary>
    private Vector3 m_LerpTarget;
    private bool m_Lerp;

    /// <summary>
    /// Contents position when the current drag began. m_Dragging makes sure it is only recorded
    /// once per drag.
    /// </summary>
    private Vector3 m_DragStartPos;
    private bool m_Dragging;

    /// <summary>
    /// Arrow rest positions; Update adds the pulse offset to these each frame.
    /// </summary>
    private Vector3 m_LeftArrowPos;
    private Vector3 m_RightArrowPos;

    /// <summary>
    /// The Screens value that m_Positions was built for. Start rebuilds the list only when this
    /// differs.
    /// </summary>
    private int m_SetupScreens;


    public void Start()
    {
        m_ScrollRect = gameObject.GetComponent<ScrollRect>();
        // Update sets localPosition directly while snapping, so the ScrollRect must not keep
        // moving the contents after release.
        m_ScrollRect.inertia = false;

        m_Lerp = false;

        if(leftArrow != null && rightArrow != null)
        {
            m_LeftArrowPos = leftArrow.localPosition;
            m_RightArrowPos = rightArrow.localPosition;
        }

        if (Screens > 0 && Screens != m_SetupScreens)
        {
            m_SetupScreens = Screens;

            Vector3 startPosition = ScrollerContents.localPosition;
            // Example: pageWidth 1080 and Screens 3 put the last page at start + (-2160, 0, 0).
            Vector3 endPosition = ScrollerContents.localPosition + Vector3.left * pageWidth * (Screens - 1);

            m_Positions = new List<Vector3>();

            for (int i = 0; i < Screens; ++i)
            {
                // With 3 screens, progress is 0, 0.5 and 1, giving x offsets of 0, -1080 and
                // -2160.
                float progress = (float)i / (float)(Screens-1);
                if(Screens == 1) progress = 0; //protect againts #1 -> 0/0

                m_Positions.Add(Vector3.Lerp(startPosition, endPosition, progress));
            }
        }

        // StartingScreen counts from 1. Page 2 of 3 gives a normalized position of (2-1)/2 = 0.5.
        m_ScrollRect.horizontalNormalizedPosition = Screens > 1 ? (StartingScreen - 1) / (float)(Screens - 1) : 0f;
        
        if(rightArrow != null)
        {
            Button button = rightArrow.GetComponent<Button>();
            if(button == null) button = rightArrow.gameObject.AddComponent<Button>();
            
            // Clears runtime listeners so a second Start does not make one click scroll twice.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => ScrollPages(1));
        }
        
        if(leftArrow != null)
        {
            Button button = leftArrow.GetComponent<Button>();
            if(button == null) button = leftArrow.gameObject.AddComponent<Button>();
            
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => ScrollPages(-1));
        }
    }

    void Update()
    {
        //If we are currently lerping, then move to that position
        if (m_Lerp)
        {
            // Each frame covers 10*deltaTime of the remaining distance, about a sixth at 60 fps,
            // so the motion slows as it nears the target.
            ScrollerContents.localPosition = Vector3.Lerp(ScrollerContents.localPosition, m_LerpTarget, 10 * Time.deltaTime);
            if (Vector3.Distance(ScrollerContents.localPosition, m_LerpTarget) < 0.1f)
                m_Lerp = false;
        }
        
        //Based on where we are, set which panel should be showing
        Vector3 pos = ScrollerContents.localPosition;
        
        for (int i = 0; i < m_Positions.Count; ++i)
        {
            float distance = Vector3.Distance(pos, m_Positions[i]);
            
            // At rest only the current page is active. Between two pages, both neighbours are
            // within pageWidth and both are shown.
            bool active = distance < pageWidth;
            
            // Assumes child i of ScreensContainer is page i, with at least Screens children.
            GameObject screen = ScreensContainer.GetChild(i).gameObject;
            
            if (active != screen.activeSelf)
                screen.SetActive( active );
        }
        
        if(leftArrow!=null && rightArrow!=null)
        {
            // Maps the rounded x to 0..1 across the pages. Example: start 0, end -2160, x -1080
            // gives 0.5. With one screen the divisor is 0, and at rest this gives NaN, which fails
            // both tests below and hides both arrows.
            float position = (Mathf.Round(pos.x) - m_Positions[0].x) / (m_Positions[m_Positions.Count-1].x - m_Positions[0].x);
            
            // Pulse factor between 0 and 1, repeating about every 0.785 seconds.
            float k = Mathf.Abs(Mathf.Cos(Time.time * 4f));
            
            leftArrow.gameObject.SetActive(position > 0.01f);
            rightArrow.gameObject.SetActive(position < 0.99f);
            
            // The arrows pulse outward by up to 16 units from their rest positions.
            leftArrow.localPosition = m_LeftArrowPos + k * new Vector3(-16,0,0);
            rightArrow.localPosition = m_RightArrowPos + k * new Vector3(16,0,0);
        }
    }
    

    /// <summary>
    /// Acts only if OnDrag started a drag. It picks the snap target from the drag start and the
    /// current contents position.
    /// </summary>
    public void DragEnd()
    {
        if(m_Dragging)
        {
            m_Dragging = false;

            m_Lerp = true;
            m_LerpTarget = FindBestTarget(m_DragStartPos, ScrollerContents.localPosition, m_Positions);
        }
    }

    /// <summary>
    /// Only the first call of a drag records the start and stops any running lerp, so the snap does
    /// not fight the user's drag.
    /// </summary>
    public void OnDrag()
    {
        if (!isActiveAndEnabled)
            return;
            
        if(!m_Dragging)
        {
            m_Dragging = true;
            m_Lerp = false;

            m_DragStartPos = ScrollerContents.localPosition;
        }
    }

    public int GetCurrentPage()
    {
        // Passing the same position twice makes the drag length zero, so FindBestTarget returns
        // the nearest page. The loop below finds its index, and 0 is the fallback.
        Vector3 pos = FindBestTarget(ScrollerContents.localPosition, ScrollerContents.localPosition , m_Positions);
        for (int i = 0; i < m_Positions.Count; ++i)
        {
            if(m_Positions[i] == pos) 
                return i;
        }

        return 0;
    }
    
    /// <summary>
    /// Scans the page positions and tracks two candidates: the nearest page overall, and the
    /// nearest page ahead in the drag direction. Example: a drag from x -1080 to -1300 moves 220
    /// units, more than 5% of 1080 (54). The page at -2160 lies ahead, so it wins over the nearer
    /// -1080.
    /// </summary>
    private Vector3 FindBestTarget(Vector3 dragFrom, Vector3 dragTo, List<Vector3> positions)
    {
        Vector3 bestOne = Vector3.zero;
        float bestValue = Mathf.Infinity;
        
        Vector3 bestInDir = Vector3.zero;
        float bestInDirValue = Mathf.Infinity;

        var dragDir = dragTo - dragFrom;

        foreach(var pos in m_Positions)
        {
            float dist = Vector3.SqrMagnitude(pos - dragTo );
            if( dist < bestValue )
            {
                bestValue = dist;
                bestOne = pos;
            }
            
            // A positive dot product means the page lies further along the drag. A page exactly at
            // dragTo gives 0 and is not counted as ahead.
            if(Vector3.Dot(dragDir, (pos - dragTo)) > 0)
            {
                if( dist < bestInDirValue )
                {
                    bestInDirValue = dist;
                    bestInDir = pos;
                }
            }
        }
        
        // Short drags snap to the nearest page. Past the last page nothing is ahead, and the
        // nearest page is used.
        if(Vector3.Distance(dragFrom, dragTo) < pageWidth * 0.05f)
            return bestOne;

        return bestInDirValue == Mathf.Infinity ? bestOne : bestInDir;
    }

    /// <summary>
    /// Moves count pages from the page nearest the contents, clamped to the first and last page.
    /// Example: on page 0 with count -1 the index stays 0, so nothing happens. It also does nothing
    /// during a drag.
    /// </summary>
    public void ScrollPages(int count)
    {
        Vector3 pos = ScrollerContents.localPosition;
        
        int closestPage = 0;
        float dist = Mathf.Infinity;
        
        for (int i = 0; i < m_Positions.Count; ++i)
        {   
            Vector3 page = m_Positions[i];
            float thisDist = Vector3.SqrMagnitude(page - pos);
            if( thisDist < dist )
            {
                dist = thisDist;
                closestPage = i;
            }
        }
        
        int index = closestPage + count;
        index = index < 0 ? 0 : index;
        index = index >= m_Positions.Count ? m_Positions.Count - 1 : index;
        
        if(closestPage != index && !m_Dragging)
        {
            m_Lerp = true;
            m_LerpTarget = m_Positions[index];
        }
    }
}
