/*
 * Animates a slot-style machine. Spin starts a timed run that pulls the lever, shakes the tray,
 * turns each reel until its own stop time and ticks. Ding starts a one-second yellow and white
 * bulb flash with a sound. Update derives every pose and colour from Time.time and the stored
 * times, so callers only invoke Spin or Ding. Bulbs cycle a four-colour palette, faster while
 * spinning, and the beacon pulses with its light.
 */
using UnityEngine;

namespace VendingMachineMod
{
    /// <summary>
    /// Автомат живёт: ручка дёргается при запуске, раздаточный лоток трясётся,
    /// пока катятся барабаны, лампочки идут радугой, барабаны по очереди
    /// останавливаются, а при выдаче лампочки мигают жёлтым.
    /// </summary>
    public class MachineView : MonoBehaviour
    {
        public Transform shaker;            // лоток: трясётся пока идёт прогон
        public Material[] bulbMats = new Material[0];
        public Transform[] reels = new Transform[0];   // барабаны
        public Transform lever;             // ручка: рывок вперёд и обратно
        public bool emissive;               // дублировать цвет в _EmissionColor
        public Material beaconMat;
        public Light beaconLight;
        public AudioSource src;
        public AudioClip tick, ding, leverClip, stopClip;
        public float volume = 0.6f;

        float spinStart, spinEnd, nextTick;
        float flashUntil;
        /// <summary>
        /// A start of -10 keeps the lever at rest until the first Spin.
        /// </summary>
        float leverStart = -10f;
        bool spinning;
        bool[] reelStopped = new bool[0];
        /// <summary>
        /// The rest poses of the shaker and lever are captured on the first Update, and all offsets
        /// are applied relative to them.
        /// </summary>
        bool baseSet;
        Vector3 shakerBase;
        Quaternion leverBase;
        static readonly Color[] pal = { new Color(1f, .25f, .25f), new Color(.3f, 1f, .4f), new Color(.3f, .6f, 1f), new Color(1f, .85f, .2f) };

        public void Spin(float seconds)
        {
            spinning = true;
            spinStart = Time.time;
            spinEnd = Time.time + seconds;
            // Zero makes a tick play on the very next Update.
            nextTick = 0;
            leverStart = Time.time;
            // A fresh array un-stops every reel, so calling Spin mid-run restarts all of them.
            reelStopped = new bool[reels.Length];
            if (src != null && leverClip != null) { src.pitch = 1f; src.PlayOneShot(leverClip, volume); }
        }

        public void Ding(AudioClip clip)
        {
            flashUntil = Time.time + 1f;
            if (src != null && clip != null) { src.pitch = 1f; src.PlayOneShot(clip, volume); }
        }

        float ReelStopTime(int i)
        {
            float total = spinEnd - spinStart;
            // Reels stop in order between 55% and 100% of the run: with 3 reels and a 2 s run
            // starting at 0, they stop at 1.4, 1.7 and 2.0 s.
            return spinStart + total * (0.55f + 0.45f * (i + 1) / Mathf.Max(1, reels.Length));
        }

        void SetCol(Material m, Color c)
        {
            if (m == null) return;
            c.a = 1f;
            m.color = c;
            // When emissive is set, the emission gets double the colour.
            if (emissive) m.SetColor("_EmissionColor", c * 2f);
        }

        void Update()
        {
            float t = Time.time;
            if (!baseSet)
            {
                if (shaker != null) shakerBase = shaker.localPosition;
                if (lever != null) leverBase = lever.localRotation;
                baseSet = true;
            }
            if (lever != null)   // рывок вперёд и встать обратно (~ за половину секунды)
            {
                float lp = t - leverStart;
                float ang = 0f;
                // The lever swings to 70° over 0.15 s, returns over 0.4 s and then rests at 0.
                if (lp >= 0f && lp < 0.15f) ang = Mathf.Lerp(0f, 70f, lp / 0.15f);
                else if (lp >= 0.15f && lp < 0.55f) ang = Mathf.Lerp(70f, 0f, (lp - 0.15f) / 0.4f);
                lever.localRotation = leverBase * Quaternion.Euler(ang, 0f, 0f);

            }
            if (spinning)
            {
                bool anyTurning = false;
                for (int i = 0; i < reels.Length; i++)
                {
                    // Null reels are skipped and never count as turning.
                    if (reels[i] == null || reelStopped[i]) continue;
                    if (t >= ReelStopTime(i))
                    {
                        reelStopped[i] = true;
                        // A stopped reel snaps to one of four 90° faces chosen at random.
                        reels[i].localRotation = Quaternion.Euler(90f * Random.Range(0, 4), 0f, 0f);
                        if (src != null)
                        {
                            // stopClip is preferred. Without it, the tick plays at lower pitch.
                            if (stopClip != null) { src.pitch = 1f; src.PlayOneShot(stopClip, volume); }
                            else if (tick != null) { src.pitch = 0.7f; src.PlayOneShot(tick, volume); }
                        }
                    }
                    else
                    {
                        anyTurning = true;
                        // Speed starts at 700°/s, and each later reel turns 260°/s faster.
                        reels[i].Rotate(Vector3.right, (700f + i * 260f) * Time.deltaTime, Space.Self);
                    }
                }
                // The run ends only after spinEnd and once no reel still turns, and then the tray
                // returns to rest.
                if (t >= spinEnd && !anyTurning)
                {
                    spinning = false;
                    if (shaker != null) shaker.localPosition = shakerBase;
                }
                else
                {
                    if (shaker != null) shaker.localPosition = shakerBase + Random.insideUnitSphere * 0.012f;
                    // Ticks play every 0.11 s at a random pitch of 0.9–1.4 and 60% volume.
                    if (t >= nextTick)
                    {
                        nextTick = t + 0.11f;
                        if (src != null && tick != null) { src.pitch = Random.Range(.9f, 1.4f); src.PlayOneShot(tick, volume * 0.6f); }
                    }
                }
            }

            for (int i = 0; i < bulbMats.Length; i++)
            {
                Color c;
                // The flash alternates yellow and white every 0.1 s and overrides the spin
                // colours. While spinning, each bulb sits one palette slot ahead of the previous
                // one, shifting 12 times a second.
                if (t < flashUntil) c = ((int)(t * 10) % 2 == 0) ? new Color(1f, .9f, .3f) : Color.white;
                else if (spinning) c = pal[((int)(t * 12) + i) % pal.Length];
                else
                {
                    // When idle, each bulb blinks between its colour and a quarter of it, 1.2
                    // times a second, offset by a third of a cycle per bulb.
                    float ph = (t * 1.2f + i * 0.33f) % 1f;
                    c = ph < 0.5f ? pal[i % pal.Length] : pal[i % pal.Length] * 0.25f;
                }
                SetCol(bulbMats[i], c);
            }
            if (beaconMat != null)
            {
                // k ranges from 0.2 to 1.0, so the light intensity ranges from 1.3 to 2.5.
                float k = 0.6f + 0.4f * Mathf.Sin(t * 4f);
                SetCol(beaconMat, new Color(1f, .5f, .1f) * k);
                if (beaconLight != null) beaconLight.intensity = 1f + 1.5f * k;
            }
        }
    }
}
