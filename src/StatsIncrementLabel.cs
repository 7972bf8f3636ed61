/*
 * Animates one floating stat label on its Text component in fixed steps: it zooms from scale down
 * to 1, pauses, drifts upward, then fades out and hides. ShowText starts a run, and Finished turns
 * true once the run ends. With the defaults a run lasts 0.6 + 0.3 + 1 + 0.5 = 2.4 seconds.
 */
using UnityEngine;
using UnityEngine.UI;

public class StatsIncrementLabel : MonoBehaviour {
	private Text label;
	public float zoomTime = 0.6f;
	public float pauseTime = 0.3f;
	public float moveUpTime = 1f;
	public float fadeOutTime = 0.5f;
	private bool showing;
	private float timeShown;
	public float moveUpSpeed = 1f;
	public float scale = 2f;
	private Vector2 initialPosition;

    public bool Finished {
		get { return !showing; }
	}

	public void ShowText(string text, Color? color = null) {
		// The first call caches the Text and its starting position, which every later run resets
		// to.
		if(label == null) {
			label = GetComponent<Text>();
			label.enabled = false;
			initialPosition = label.rectTransform.anchoredPosition;
		}

		if(!showing) {
			label.text = text;
			label.rectTransform.anchoredPosition = initialPosition;
			label.rectTransform.localScale = new Vector3(scale, scale, scale);
			if(color == null) {
				// Without a color, the label keeps its tint but regains the full alpha lost in a
				// previous fade.
				label.color = new Color(label.color.r, label.color.g, label.color.b, 1f);
			} else {
				label.color = color.Value;
			}
			label.enabled = true;
			timeShown = 0f;
			showing = true;
		} else {
			Debug.Log("WARNING: attempt to show second stat while first still in screen");
		}
	}

	void FixedUpdate()
	{
		if(showing) {
			timeShown += Time.fixedDeltaTime;

			float t = timeShown;
			if(t <= zoomTime) {
				// zoom from scale down to 1 in zoomTime
				float percent = 1 - Mathf.Pow(timeShown / zoomTime, 2);
				float localScale = Mathf.Lerp(1, scale, percent);
				label.rectTransform.localScale = new Vector3(localScale, localScale, localScale);
			} else {
				t -= zoomTime;
				if(t <= pauseTime) {
					// do nothing (pause) in pauseTime
				} else {
					t -= pauseTime;
					// move up in moveUpTime
					label.rectTransform.anchoredPosition += new Vector2(0, moveUpSpeed);
					if(t <= moveUpTime) {
					} else {
						t -= moveUpTime;
						// fade out in fadeOutTime
						if(t <= fadeOutTime) {
							float alpha = t / fadeOutTime;
							label.color = new Color(label.color.r, label.color.g, label.color.b, 1 - alpha);
						} else {
							// hide & finish
							label.enabled = false;
							showing = false;
						}
					}
				}
			}
		}
	}
}
