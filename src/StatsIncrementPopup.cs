/*
 * Queues stat change messages with show times spaced secondsBetweenStat apart. When a message's
 * time arrives, Update spawns a label from prefab for it, and it removes labels whose animation
 * has finished. Messages can be queued while the object is inactive; on re-enable the whole queue
 * is shifted so the first shows 0.3 s later. Disabling discards the queue and any live labels.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class StatsIncrementPopup : MonoBehaviour {
	private struct Message {
		public string text;
		public Color? color;

		public Message(string _text, Color? _color = null) {
			text = _text;
			color = _color;
		}
	}

	public GameObject prefab;
	public float secondsBetweenStat = 1f;

	/// <summary>
	/// Show times never decrease along the queue, which lets Update stop at the first entry not yet
	/// due.
	/// </summary>
	private Queue<KeyValuePair<float, Message>> pending = new Queue<KeyValuePair<float, Message>>();
	private List<StatsIncrementLabel> labels = new List<StatsIncrementLabel> ();

	private float lastStatTime = 0;

    public void ShowIncrements(CreatureInstance before, CreatureInstance after) {
		if(after.health != before.health) {
			ShowString("HP", after.health - before.health);
        }
		if(after.attack != before.attack) {
			ShowString("ATK", after.attack - before.attack);
        }
		if(after.defense != before.defense) {
			ShowString("DEF", after.defense - before.defense);
        }
		if(after.critical != before.critical) {
			ShowString("CRI", after.critical - before.critical);
        }
		if(after.evade != before.evade) {
			ShowString("EVA", after.evade - before.evade);
		}
    }

	/// <summary>
	/// Zero counts as a decrease and gets red.
	/// </summary>
	private static Color? ColorForIncrement(int value) {
		if(value > 0) {
			return new Color(0.338f, 0.886f, 0f);
		} else {
			return new Color(0.886f, 0f, 0f);
		}
	}

	public void ShowString(string text) {
		// Three calls at time 10 with the default 1 s gap are scheduled at 10, 11 and 12, unless
		// an earlier message pushed lastStatTime further.
		float delay = Mathf.Max(Time.time, lastStatTime + secondsBetweenStat);
		lastStatTime = delay;
		Message message = new Message(text);
		pending.Enqueue(new KeyValuePair<float, Message>(delay, message));
	}

	public void ShowString(string stat, int value) {
		// The format prints an explicit sign, for example ATK +3 or HP -2.
		string text = string.Format("{0} {1:+0;-0}", stat, value);

		float delay = Mathf.Max(Time.time, lastStatTime + secondsBetweenStat);
		lastStatTime = delay;
		pending.Enqueue(new KeyValuePair<float, Message>(delay, new Message(text, ColorForIncrement(value))));
	}

	void OnEnable() {
		if(pending.Count > 0) {
			// when re-enabled the popup, we need to add a time delay to the pending stats to account for the time it was disabled
			Queue<KeyValuePair<float, Message>> newpending = new Queue<KeyValuePair<float, Message>>();
			float first = pending.Peek().Key;
			// Adds the same delta to every entry, so the gaps between them are kept.
			float delta = (Time.time - first) + 0.3f; // wait .3s after popup shows to show stat increments
			foreach(KeyValuePair<float, Message> p in pending) {
				newpending.Enqueue(new KeyValuePair<float, Message>(p.Key + delta, p.Value));
			}
			pending = newpending;
		}
	}

	void OnDisable() {
		pending.Clear();
		foreach(StatsIncrementLabel label in labels) {
			Destroy(label.gameObject);
		}
		labels.Clear();
	}

	void Update() {
		labels.RemoveAll(label => {
			if(label.Finished) {
				Destroy(label.gameObject);
				return true;
			} else {
				return false;
			}
		});

		while(pending.Count > 0) {
			if(Time.time >= pending.Peek().Key) {
				Message text = pending.Dequeue().Value;

				GameObject labelObject = (GameObject)Instantiate(prefab);
				labelObject.transform.SetParent(transform, false);

				StatsIncrementLabel label = labelObject.GetComponent<StatsIncrementLabel>();
				label.ShowText(text.text, text.color);
				labels.Add(label);

				labelObject.SetActive(true);
			} else {
				break;
			}
		}
	}
}
