using UnityEngine;

public class PopupController : MonoBehaviour {

    /// <summary>
    /// Reference object to the animator running the desired animation. This will be determined at runtime.
    /// </summary>
    private Animator m_animator;
    private Animator animator
    {
        get
        {
            if (m_animator == null)
            {
                m_animator = gameObject.GetComponent<Animator>();
            }
            return m_animator;
        }
    }
	/// <summary>
	/// Called once the leave animation has finished playing.
	/// </summary>
	protected virtual void LeaveAnimationFinished()
	{
		animator.SetBool("Hide", false);
		gameObject.SetActive(false);
	}

	public void Update() { 
		// Only update if the popup is active
		if (gameObject.activeSelf == true) {       
			// If the popup should be hidden
			if (animator.GetBool("Hide")) {            
				// Get the current animation state
				AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
    
				// We know the animation is done playing when the current state is 
				// the 'hide' (Leave) and the normalized time has reached 1 (it has
				// played through it's entirety). This is checked every update, 
				// until the animation is complete.
				if (state.IsName("Leave") && state.normalizedTime >= 1) {
					LeaveAnimationFinished();
				}
			}
		}
	}

	void UpdateChildAnimations(GameObject gameObject, bool hide)
	{
		for(int i=0; i<gameObject.transform.childCount; i++)
		{
			var child = gameObject.transform.GetChild(i).gameObject;
			Animator childAnimator = child.GetComponent<Animator>();

			if(childAnimator != null && childAnimator.isActiveAndEnabled)
			{
				childAnimator.logWarnings = false;
				childAnimator.SetBool("Hide", hide);
				childAnimator.logWarnings = true;
			}

			UpdateChildAnimations(child, hide);
		}
	}

    /// <summary>
    /// Show this popup window.
    /// </summary>
	public void Show(){
		gameObject.SetActive(true);
		animator.SetBool("Hide", false);

		UpdateChildAnimations(this.gameObject, false);
	}

	/// <summary>
	/// Hide this popup window.
	/// </summary>
	public void Hide(){
		if (gameObject.activeSelf) {
			gameObject.SetActive(true);
			animator.SetBool("Hide", true);
			
			UpdateChildAnimations(this.gameObject, true);
		}
	}
}
