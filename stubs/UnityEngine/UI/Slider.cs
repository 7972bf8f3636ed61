// Stand-in for the Unity engine's UI slider (UnityEngine.UI.Slider): keeps its value, clamped to
// [minValue, maxValue], and calls onValueChanged when the value changes; nothing is drawn.
using UnityEngine.Events;

namespace UnityEngine.UI
{
	public class Slider : Selectable
	{
		public class SliderEvent : UnityEvent<float> { }

		float m_MinValue = 0f;
		float m_MaxValue = 1f;
		float m_Value;

		public SliderEvent onValueChanged { get; set; } = new SliderEvent();

		public float minValue {
			get { return m_MinValue; }
			set {
				if (m_MinValue == value) {
					return;
				}
				m_MinValue = value;
				Set(m_Value);
			}
		}

		public float maxValue {
			get { return m_MaxValue; }
			set {
				if (m_MaxValue == value) {
					return;
				}
				m_MaxValue = value;
				Set(m_Value);
			}
		}

		public float value {
			get { return m_Value; }
			set { Set(value); }
		}

		public float normalizedValue {
			get {
				if (m_MinValue == m_MaxValue) {
					return 0;
				}
				return Mathf.Clamp01((m_Value - m_MinValue) / (m_MaxValue - m_MinValue));
			}
			set { this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value); }
		}

		void Set(float input)
		{
			float newValue = Mathf.Clamp(input, m_MinValue, m_MaxValue);
			if (m_Value == newValue) {
				return;
			}
			m_Value = newValue;
			onValueChanged.Invoke(newValue);
		}
	}
}
