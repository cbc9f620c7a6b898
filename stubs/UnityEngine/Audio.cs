// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public partial class AudioMixer : Object
    {
        public Dictionary<string, float> m_floats = new Dictionary<string, float>();
        public bool SetFloat(string name, float value) { m_floats[name] = value; return true; }
        public bool GetFloat(string name, out float value) => m_floats.TryGetValue(name, out value);
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => new AudioMixerGroup[0];
    }

    public partial class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; set; }
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioVelocityUpdateMode { Auto = 0, Fixed = 1, Dynamic = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }

    /// <summary>Sample data kept as given (Create + SetData).</summary>
    public sealed partial class AudioClip : Object
    {
        public float[] m_data = new float[0];
        public int m_samples;
        public int m_channels = 1;
        public int m_frequency = 44100;

        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        public int samples => m_samples;
        public int channels => m_channels;
        public int frequency => m_frequency;
        public float length => m_frequency > 0 ? (float)m_samples / m_frequency : 0f;
        public bool loadInBackground => false;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool preloadAudioData => true;
        public bool ambisonic => false;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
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
        public bool GetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * m_channels;
            for (int i = 0; i < data.Length && start + i < m_data.Length; i++) data[i] = m_data[start + i];
            return true;
        }
        public bool LoadAudioData() => true;
        public bool UnloadAudioData() => true;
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
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public int priority { get; set; } = 128;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public bool spatialize { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float reverbZoneMix { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float time { get { return m_playing ? (float)(Time.s_time - m_playStart) * pitch : 0f; } set { m_playStart = Time.s_time - value / Math.Max(1e-6f, pitch); } }
        public int timeSamples { get { return clip != null ? (int)(time * clip.frequency) : 0; } set { if (clip != null) time = (float)value / clip.frequency; } }

        public bool isPlaying
        {
            get
            {
                if (!m_playing || m_paused || clip == null) return false;
                if (loop) return true;
                return (Time.s_time - m_playStart) * Math.Abs(pitch) < clip.length;
            }
        }

        public void Play() { m_playing = true; m_paused = false; m_playStart = Time.s_time; }
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) { Play(); m_playStart = Time.s_time + delay; }
        public void PlayScheduled(double time) => Play();
        public void Stop() { m_playing = false; m_paused = false; }
        public void Pause() { m_paused = true; }
        public void UnPause() { m_paused = false; }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip != null) m_oneShots.Add(clip); }
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { }
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => AnimationCurve.Constant(0f, 1f, 1f);
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }

    }

    public partial class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public partial class AudioReverbZone : Behaviour { }
    public partial class AudioLowPassFilter : Behaviour { public float cutoffFrequency { get; set; } = 5000f; }
    public partial class AudioHighPassFilter : Behaviour { public float cutoffFrequency { get; set; } = 5000f; }
}
