// Stand-in for the Unity engine: audio (AudioClip, AudioSource, UnityEngine.Audio mixer types). Values are
// kept and nothing sounds; a non-looping source counts as playing until its clip's length has passed.
namespace UnityEngine
{
	public sealed class AudioClip : Object
	{
		internal float m_Length;

		internal AudioClip() { }

		internal float length { get { return m_Length; } }
	}

	public sealed class AudioSource : Behaviour
	{
		bool m_Playing;
		float m_StartTime;

		public AudioClip clip { get; set; }
		public float volume { get; set; } = 1f;
		public bool loop { get; set; }
		public UnityEngine.Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

		public bool isPlaying
		{
			get
			{
				if (!m_Playing || clip == null) return false;
				return loop || Time.time < m_StartTime + clip.length;
			}
		}

		public void Play()
		{
			m_Playing = true;
			m_StartTime = Time.time;
		}

		public void Stop() { m_Playing = false; }
		public void Pause() { m_Playing = false; }
	}
}

namespace UnityEngine.Audio
{
	public sealed class AudioMixer : Object
	{
		readonly System.Collections.Generic.Dictionary<string, float> m_Values = new System.Collections.Generic.Dictionary<string, float>();

		internal AudioMixer() { }

		public bool SetFloat(string name, float value)
		{
			m_Values[name] = value;
			return true;
		}
	}

	public sealed class AudioMixerGroup : Object
	{
		AudioMixer m_Mixer;

		internal AudioMixerGroup() { }

		public AudioMixer audioMixer
		{
			get
			{
				if (m_Mixer == null) m_Mixer = new AudioMixer { name = name };
				return m_Mixer;
			}
		}
	}
}
