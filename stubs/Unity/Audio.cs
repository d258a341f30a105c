// Stand-in for Unity's engine (UnityEngine): audio clips with their samples, and sources whose plays are recorded.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        float[] data = new float[0];

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, data = new float[lengthSamples * channels] };
        public bool SetData(float[] d, int offset) { Array.Copy(d, 0, data, offset, Math.Min(d.Length, data.Length - offset)); return true; }
    }

    public class AudioSource : Behaviour
    {
        // Every play, in order; the host prints and clears it.
        internal static readonly List<string> played = new();
        public bool playOnAwake = true;
        public float spatialBlend, minDistance = 1f, maxDistance = 500f, pitch = 1f;

        public void PlayOneShot(AudioClip clip, float volume) =>
            played.Add($"{clip?.name} from {gameObject.name} at {transform.position} volume {volume:F2} pitch {pitch:F2}");

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) =>
            played.Add($"{clip?.name} at {position} volume {volume:F2}");
    }
}
