/*
 * Shows and hides a GameObject through its Animator, using a bool parameter to drive a leave
 * animation. Update watches the animator: when the leave state has played to its end it
 * deactivates the object and fires Closed, and when the enter state has played to its end it fires
 * Opened. Show and Hide can cascade to child AutoHide components and, with hideParent, to the
 * parent object. Callbacks passed to Show or Hide are added to Opened or Closed and removed right
 * after they fire, so each runs once.
 */
using UnityEngine;

public class AutoHide : MonoBehaviour
{
	public delegate void Callback();
	public event            Callback Closed;
	public event            Callback Opened;

	public  bool            hideParent = false;
	private Animator		m_animator;

	public string			parameterName = "Hide";
	public string			enterStateName = "Enter";
	public string			leaveStateName = "Leave";

	public bool				showChildren = true;
	public float			transitionPoint = 0.8f;

	public bool IsVisible()
	{
		return gameObject.activeSelf && !animator.GetBool(parameterName);
	}

	public bool IsVisibleInHierarchy()
	{
		return gameObject.activeInHierarchy && !animator.GetBool(parameterName);
	}

	Animator animator
	{
		get
		{
			// The first Animator on this GameObject is cached; if there is none, the field stays
			// null and the lookup is retried on every access.
			if(m_animator == null)
			{
				var animators = gameObject.GetComponents<Animator>();
				if(animators != null && animators.Length > 0)
				{
					m_animator = gameObject.GetComponents<Animator>()[0];
				}
			}
			return m_animator;
		}
	}
    
    private static void ActivateChildren(Transform t)
    {
        for (int c = 0; c < t.childCount; c++)
        {
            var child = t.GetChild(c);
            var td = child.GetComponent<AutoHide>();
            if (td != null)
            {
                td.Show();
            }
			// Calling Show on a child AutoHide activates that child first, so this check then lets
			// the recursion enter it; other inactive children are skipped along with their
			// subtrees.
			if(child.gameObject.activeSelf)
				ActivateChildren(child);
        }
    }

	public void Show()
	{
		// While the object is already active, clearing the parameter lets the animator leave the
		// Leave state. After a fresh activation, Enter is played explicitly so the animation
		// starts from the beginning.
		if(gameObject.activeInHierarchy)
		{
			animator.SetBool(parameterName, false);
		}
		else
		{
			gameObject.SetActive(true);
			animator.Play(enterStateName);
		}
		// Show the panel as well
		if(hideParent)
		{
			transform.parent.gameObject.SetActive(true);
		}
		// Show the children
		if(showChildren)
		{
			ActivateChildren(transform);
		}
	}

	public void Show(Callback callback)
	{
		// With hideParent, the object only counts as already shown when its parent is active too.
		bool isAlreadyVisible = gameObject.activeSelf;
		if(hideParent && isAlreadyVisible)
			isAlreadyVisible = transform.parent.gameObject.activeSelf;

		if(!isAlreadyVisible)
		{
			Opened += callback;
			Show();
		}
		else if(animator.GetBool(parameterName))
		{
			// The object is active but still hiding, so the hide is cancelled and the callback
			// waits in Opened until Update sees the Enter state finish.
			animator.SetBool(parameterName, false);
			Opened += callback;
		}
		else
		{
			Debug.LogWarning("AutoHide.Show called with an already visible object " + gameObject.name);
			// There is nothing left to wait for, so the callback runs at once.
			callback();
		}
	}

	public void Hide()
	{
		if(animator == null)
		{
			Debug.LogError(gameObject.name + ": no animator present");
			return;
		}

		if(gameObject.activeInHierarchy)
		{
			if(animator.GetBool(parameterName))
			{
				Debug.LogWarning(gameObject.name + ": already in hiding");
				return;
			}

			// Setting the parameter is what Update checks before it deactivates the object. Leave
			// is forced only when the animator is not already in it, so a running leave clip is
			// not restarted.
			animator.SetBool(parameterName, true);
            if(!animator.GetCurrentAnimatorStateInfo(0).IsName(leaveStateName))
            {
				animator.Play(leaveStateName);
			}
	
			// Hide the children
			if(showChildren)
			{
	            AutoHide[] dps = GetComponentsInChildren<AutoHide>();
	            foreach(var dp in dps)
	            {
	                if(dp != this)
	                    dp.Hide();
	            }
			}
		}
		else if(gameObject.activeSelf)
		{
			// An inactive parent means no animation can run here, so the object is switched off
			// and Closed fires at once.
			gameObject.SetActive(false);
			CallClosed();

			if(showChildren)
			{
				// Passing true also finds child components on inactive objects, so nested panels
				// get hidden as well.
				AutoHide[] dps = GetComponentsInChildren<AutoHide>(true);
				foreach(var td in dps)
				{
					if(td != this)
						td.Hide();
				}
			}
		}
	}

	public void Hide(Callback callback)
	{
		if(gameObject.activeSelf)
		{
			// If Hide returns early because a hide is already running, the callback still fires
			// when that hide finishes.
			Closed += callback;
			Hide();
		}
		else if(callback != null)
		{
			callback();
		}
	}

	// Runs the Closed callbacks once: each is removed after the call.
	void CallClosed()
	{
		if(Closed != null)
		{
			Closed();
			foreach(Callback callback in Closed.GetInvocationList())
			    Closed -= callback;
		}
	}

	void Update()
	{
		if (!gameObject.activeSelf)
			return;

		if(animator == null)
			return;
		
		if(animator.GetBool(parameterName))
		{
			var state = animator.GetCurrentAnimatorStateInfo(0);
			// A normalizedTime of at least 1 means the leave clip has played through once.
			if(state.IsName(leaveStateName) && state.normalizedTime >= 1.0f)
			{
				gameObject.SetActive(false);
				if(hideParent)
				{
					transform.parent.gameObject.SetActive(false);
				}
				CallClosed();
			}
		}
		else if(!animator.GetBool(parameterName))
		{
			var state = animator.GetCurrentAnimatorStateInfo(0);
			// Opened is cleared after it fires, so a finished Enter state that stays active does
			// not raise it again.
			if(state.IsName(enterStateName) && state.normalizedTime >= 1.0f)
			{
				if(Opened != null)
				{
					Opened();
					foreach(Callback callback in Opened.GetInvocationList())
					    Opened -= callback;
				}
			}
		}
	}
}
