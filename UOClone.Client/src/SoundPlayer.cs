namespace UOClone.Client
{
    using System.Collections.Generic;
    using System.IO;
    using UOClone.UOData;
    using UnityEngine;

    /// <summary>
    /// Plays the game's sounds, read out of soundLegacyMUL.uop. Each sound is decoded once
    /// (16-bit signed PCM) into a mono clip at 22,050 Hz and cached; unknown ids play nothing.
    /// </summary>
    public sealed class SoundPlayer : MonoBehaviour
    {
        private static SoundPlayer _instance;
        private readonly Dictionary<int, AudioClip> _clips = new();
        private SoundFile _file;
        /// <summary>
        /// Remembers a failed file lookup so the disk is not checked again on every cue.
        /// </summary>
        private bool _fileMissing;

        private AudioSource[] _voices;
        private int _nextVoice;

        private const float EarshotTiles = 18f;
        private const int Voices = 8;

        /// <summary>
        /// Created lazily and kept across scene loads. The first caller creates it, and Awake then
        /// assigns the static field.
        /// </summary>
        public static SoundPlayer Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("SoundPlayer");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<SoundPlayer>();
                }
                return _instance;
            }
        }

        private void Awake()
        {
            _instance = this;
            // Without a listener in the scene nothing is heard, so add one if none exists.
            if (FindAnyObjectByType<AudioListener>() == null)
                gameObject.AddComponent<AudioListener>();
            // A round-robin pool of 8 sources. PlayOneShot overlaps cues on one source, so
            // spreading them across voices shares the load between sources.
            _voices = new AudioSource[Voices];
            for (int i = 0; i < Voices; i++)
            {
                _voices[i] = gameObject.AddComponent<AudioSource>();
                _voices[i].playOnAwake = false;
                _voices[i].spatialBlend = 0f; // 2-D; distance is applied as a gain
            }
        }

        /// <summary>Play a sound by id at the given volume scale. Id 0 (or an unknown row) is silence.</summary>
        public void Play(int id, float gain = 1)
            => PlayScaled(id, gain);

        /// <summary>
        /// Play a world sound at its tile: the gain falls linearly with the Chebyshev tile
        /// distance from the local player, reaching silence at the edge of earshot.
        /// </summary>
        public void PlayAt(int id, int x, int y, float gain = 1)
        {
            var local = Mirror.NetworkClient.localPlayer;
            float attenuation = 1f;
            if (local != null)
            {
                var localMobile = local.GetComponent<UOClone.Server.NetworkMobile>();
                if (localMobile != null)
                {
                    // Chebyshev distance on tiles with linear falloff. For example, a sound 9
                    // tiles away plays at 1 − 9/18 = 0.5, and at 18 tiles or more it is silent.
                    // With no local player or mobile, the sound plays at full gain.
                    float range = Mathf.Max(Mathf.Abs(localMobile.tile.x - x), Mathf.Abs(localMobile.tile.y - y));
                    attenuation = Mathf.Clamp01(1f - range / EarshotTiles);
                }
            }
            PlayScaled(id, attenuation * gain);
        }

        /// <summary>
        /// Play a sound by id through the next voice in turn. The user's master volume scales
        /// every cue.
        /// </summary>
        private void PlayScaled(int id, float volume)
        {
            volume *= UISettings.MasterVolume.Value;
            // Ids of zero or below, and cues that end up at 1% volume or quieter after the master
            // volume, return before any decoding or caching is done.
            if (id <= 0 || volume <= 0.01f) return;
            var clip = Clip(id);
            if (clip == null) return;
            var voice = _voices[_nextVoice];
            _nextVoice = (_nextVoice + 1) % Voices;
            voice.PlayOneShot(clip, volume);
        }

        /// <summary>Decode (or fetch from cache) the mono clip for a sound id; null if unavailable.</summary>
        private AudioClip Clip(int id)
        {
            if (_clips.TryGetValue(id, out var cached)) return cached;
            AudioClip clip = null;
            if (EnsureFile() && _file.TryGet(id, out var pcm, out string name))
            {
                // Little-endian 16-bit samples. An odd trailing byte is dropped, and dividing by
                // 32768 maps them into [-1, 1). For example, 0x8000 becomes -1.
                int count = pcm.Length / 2;
                var samples = new float[count];
                for (int i = 0; i < count; i++)
                {
                    short s = (short)(pcm[i * 2] | (pcm[i * 2 + 1] << 8));
                    samples[i] = s / 32768f;
                }
                clip = AudioClip.Create(name, count, 1, SoundFile.SampleRate, false);
                clip.SetData(samples, 0);
            }
            // A failed decode caches null, so an unknown id is never looked up again.
            _clips[id] = clip;
            return clip;
        }

        private bool EnsureFile()
        {
            if (_file != null) return true;
            if (_fileMissing) return false;
            // Checked only once. After a miss, the file is never looked for again for the rest of
            // the session, even if it appears later.
            var path = System.IO.Path.Combine(UOClientFiles.Resolve(), "soundLegacyMUL.uop");
            if (!File.Exists(path))
            {
                _fileMissing = true;
                Debug.LogWarning($"SoundPlayer: no soundLegacyMUL.uop at {path}; playing silence");
                return false;
            }
            _file = new SoundFile(path);
            return true;
        }
    }
}
