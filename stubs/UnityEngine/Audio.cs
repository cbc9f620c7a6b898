// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Linear = 1, Custom = 2 }

    /// <summary>Sample data kept as given (Create + SetData).</summary>
    public sealed partial class AudioClip : Object
    {
        public float[] m_data = new float[0];
        public int m_samples;
        public int m_channels = 1;
        public int m_frequency = 44100;

        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        public float length => m_frequency > 0 ? (float)m_samples / m_frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            var c = new AudioClip { name = name, m_samples = lengthSamples, m_channels = channels, m_frequency = frequency, m_data = new float[lengthSamples * channels] };
            if (pcmreadercallback != null) pcmreadercallback(c.m_data);
            return c;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * m_channels;
            for (int i = 0; i < data.Length && start + i < m_data.Length; i++) m_data[start + i] = data[i];
            return true;
        }
    }

    /// <summary>Playback state only: isPlaying lasts for the clip's length (looping: until Stop).</summary>
    public partial class AudioSource : Behaviour
    {
        public double m_playStart = double.NegativeInfinity;
        public bool m_playing;
        public bool m_paused;
        public List<AudioClip> m_oneShots = new List<AudioClip>();

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool isPlaying
        {
            get
            {
                if (!m_playing || m_paused || clip == null) return false;
                if (loop) return true;
                // Unity reports real playback, but this stub reads the simulated scaled clock: a 2
                // s clip at pitch 2 reads as playing for 1 s of Time.s_time after Play.
                return (Time.s_time - m_playStart) * Math.Abs(pitch) < clip.length;
            }
        }

        public void Play() { m_playing = true; m_paused = false; m_playStart = Time.s_time; }
        public void Stop() { m_playing = false; m_paused = false; }
        /// <summary>
        /// Only records the clip in m_oneShots; volumeScale is ignored here, while Unity scales the
        /// shot's volume by it.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip != null) m_oneShots.Add(clip); }
    }
}
