/*
 * Blocks GUI input with a counted lock and shows a loading message only if the lock lasts. The
 * first LockGUI turns on the blocking widget and resets the timers, while later calls only raise
 * the count and replace the text; Update reveals the message once elapsedTime passes
 * secondsUntilMessage. The UnlockGUI matching the first lock plays the Hide animation and starts
 * timeUntilUnlock, after which Update turns the blocker off.
 */
using UnityEngine;

public class LoadingOverlay : MonoBehaviour {
    [TooltipAttribute("A blocking, full-screen widget that should draw nothing to the screen")]
    public GameObject blockingWidget;

    [TooltipAttribute("A full-screen 'loading' message, should include an animation with a Hide bool param")]
    public GameObject visibleComponents;

    [TooltipAttribute("Message label for 'loading...'")]
    public UnityEngine.UI.Text messageLabel;

    [TooltipAttribute("Time in seconds until the message is shown.")]
    public float secondsUntilMessage = 0.5f;

    [TooltipAttribute("After unlocking the screen, additional time until user input is accepted again")]
    public float secondsToRemainLocked = 0.25f;

    /// <summary>
    /// Nesting depth of LockGUI calls; each needs one UnlockGUI.
    /// </summary>
    int lockCount;
    float elapsedTime;
    float timeUntilUnlock;
    string message;
    
    void Start() {
        visibleComponents.SetActive(false);
        blockingWidget.SetActive(false);
    }
    
    void Update() {
        // Counts down the post-unlock delay; with 0.25 s, the blocker is turned off on the first
        // frame where the summed deltaTime reaches 0.25.
        if (timeUntilUnlock > 0) {
            timeUntilUnlock -= Time.deltaTime;
            if (timeUntilUnlock <= 0) {
                blockingWidget.SetActive(false);
            }
        }
    
        if (lockCount > 0) {
            // elapsedTime stops growing once past the threshold, so the message is revealed once
            // per lock, and never for an empty message.
            if (elapsedTime <= secondsUntilMessage) {
                elapsedTime += Time.deltaTime;
                if (elapsedTime > secondsUntilMessage && !string.IsNullOrEmpty(message)) {
                    visibleComponents.SetActive(true);
                    visibleComponents.GetComponent<Animator>().SetBool("Hide", false);
                }
            }
        }
    }
    
    public void LockGUIWithoutMessage() {
        LockGUI(string.Empty, true);
    }
    
    /// <summary>
    /// A null message becomes "Connecting..."; an empty one, as LockGUIWithoutMessage passes,
    /// blocks input with no visible message.
    /// </summary>
    public void LockGUI(string message = null, bool wait = true) {
        if (message == null)
            message = "Connecting...";
        
        this.message = message;
        if (lockCount == 0) {
            blockingWidget.SetActive(true);

            if (!string.IsNullOrEmpty(message) && secondsUntilMessage <= 0) {
                if (!visibleComponents.activeSelf) {
                	visibleComponents.SetActive(true);
                }
                visibleComponents.GetComponent<Animator>().SetBool("Hide", false); 
            }
            messageLabel.text = message;
            elapsedTime = 0;
            // With wait false, the blocker turns itself off after secondsUntilMessage even while
            // still locked.
            timeUntilUnlock = wait ? 0 : secondsUntilMessage;
        }
        
        if (lockCount >= 0) {
        	lockCount++;
            messageLabel.text = message;
        }
    }
    
    public void UnlockGUI() {    
        if (lockCount == 1) {
            // Give a short delay after hiding the animation to allow it to finish. Once
            // the delay has expired, the "Hide" command cannot be sent any longer since the
            // object has been hidden.
            // The delay also ensures the message is not missed.
            timeUntilUnlock = secondsToRemainLocked;
            if (visibleComponents.activeSelf) {
                visibleComponents.GetComponent<Animator>().SetBool("Hide", true); 
            }
        }
        
        if (lockCount == 0) {
            Debug.LogError("[LockGUI] LockGUI() not called before UnlockGUI()!");
        }
        
        // The count never drops below zero; an extra unlock only logs.
        if (lockCount > 0) {
            lockCount--;
        }
    }
    
    /// <summary>
    /// Clears the lock regardless of count; any later UnlockGUI will then only log.
    /// </summary>
    public void ResetGUI() {
        blockingWidget.SetActive(false);
        visibleComponents.SetActive(false);
        
        lockCount = 0;
        timeUntilUnlock = 0;
        Debug.Log("[LockGUI] Reset");
    }
}
