/*
 * Produces an edge-outline overlay in edgeTex. At up to fps times a second, a disabled
 * low-resolution copy of the main camera renders one frame into rt. The frame is read back from
 * the GPU asynchronously, and a background task turns it into alpha edges, brightened by a ring
 * spreading from the screen centre. The pending, processing and frameReady flags hand work between
 * Update, the readback callback and the task, so only one frame is captured, read and processed at
 * a time. Update copies finished pixels into edgeTex on the main thread.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace VendingMachineMod
{
    /// <summary>
    /// Эхо: отдельная камера в малом разрешении рисует кадр, он читается
    /// асинхронно, в фоне Sobel выделяет границы, а кольцо от центра экрана
    /// подсвечивает их волной. Результат кладётся в edgeTex.
    /// </summary>
    public class EchoRig : MonoBehaviour
    {
        public int width = 448;             // экономит вычисления
        public float fps = 10;
        public float threshold = 0.06f;     // ниже — шум на блестящих поверхностях
        public float pingSeconds = 1.2f;    // период пробега кольца
        public float baseGlow = 0.15f;
        public float farRange = 80f;
        public Texture2D edgeTex;

        Camera cam;
        RenderTexture rt;
        int w, h;
        Color32[] pixels;
        byte[] raw;
        /// <summary>
        /// Per-pixel buffers of w*h values are allocated once in Start and reused by every
        /// background pass.
        /// </summary>
        float[] lum, tmp, mag, aMap, aBlur, distNorm;
        float nextShot;
        bool rendered;
        bool ready;
        /// <summary>
        /// Marked volatile because both the main thread and the task read and write them.
        /// </summary>
        volatile bool pending, processing, frameReady;

        void Start()
        {
            // Without async readback, ready is never set, so Update does nothing and edgeTex stays
            // null.
            if (!SystemInfo.supportsAsyncGPUReadback)
            { Debug.LogWarning("VendingMachine: async readback is not supported, outlines are off"); return; }
            w = Mathf.Clamp(width, 64, 640);
            // Height keeps the screen aspect: width 448 on 1920×1080 gives h = 252.
            h = Mathf.Max(8, Mathf.RoundToInt(w * (float)Screen.height / Screen.width));
            rt = new RenderTexture(w, h, 16, RenderTextureFormat.ARGB32) { filterMode = FilterMode.Bilinear };
            edgeTex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            int n = w * h;
            pixels = new Color32[n];
            raw = new byte[n * 4];
            lum = new float[n]; tmp = new float[n]; mag = new float[n];
            aMap = new float[n]; aBlur = new float[n]; distNorm = new float[n];
            float cx = (w - 1) / 2f, cy = (h - 1) / 2f;
            // distNorm is each pixel's distance from the centre over the centre-to-corner
            // distance, so it is 0 at the centre and 1 in the corners.
            float maxd = Mathf.Sqrt(cx * cx + cy * cy);     // чтобы кольцо дошло и до углов
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    distNorm[y * w + x] = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) / maxd;

            var go = new GameObject("EchoCamera");
            go.transform.SetParent(transform, false);
            cam = go.AddComponent<Camera>();
            // The camera stays disabled and renders only on frames when Update enables it.
            cam.enabled = false;
            try
            {
                var cd = cam.GetUniversalAdditionalCameraData();
                cd.renderPostProcessing = false;
                cd.renderShadows = false;
                cd.antialiasing = AntialiasingMode.None;
            }
            catch (Exception e) { Debug.LogWarning("VendingMachine: echo camera setup: " + e.Message); }
            ready = true;
        }

        void Update()
        {
            if (!ready) return;
            // Texture2D must be updated on the main thread. Clearing processing afterwards lets
            // the next capture start.
            if (frameReady)
            {
                frameReady = false;
                if (edgeTex != null) { edgeTex.SetPixels32(pixels); edgeTex.Apply(false); }
                processing = false;
            }
            var main = Plugin.GetCam();
            if (main == null || cam == null) return;
            // A camera enabled in one Update renders during that frame, so the next Update
            // disables it and requests the readback of rt.
            if (rendered)           // кадр был нарисован в прошлом вызове
            {
                rendered = false;
                cam.enabled = false;
                if (!pending && !processing)
                {
                    pending = true;
                    AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBA32, OnReadback);
                }
            }
            // fps 10 gives one capture every 0.1 s, and values below 1 count as 1.
            if (Time.time >= nextShot && !pending && !processing)
            {
                nextShot = Time.time + 1f / Mathf.Max(1f, fps);
                // CopyFrom takes the main camera's settings, then target, depth and far clip are
                // overridden. farClipPlane is never below 10 and never past the main camera's.
                cam.CopyFrom(main);
                cam.transform.SetPositionAndRotation(main.transform.position, main.transform.rotation);
                cam.targetTexture = rt;
                cam.depth = -100f;
                cam.farClipPlane = Mathf.Min(main.farClipPlane, Mathf.Max(10f, farRange));
                cam.enabled = true;
                rendered = true;
            }
        }

        void OnReadback(AsyncGPUReadbackRequest req)
        {
            pending = false;
            // The callback can arrive after the component is destroyed, which this == null
            // detects.
            if (this == null || edgeTex == null || req.hasError) return;
            var data = req.GetData<byte>(0);
            if (data.Length < raw.Length) return;
            data.CopyTo(raw);
            // phase is the ring's place in its cycle as 0..1, so 1.8 s with pingSeconds 1.2 gives
            // 0.5. Copying the settings here keeps the task from reading fields that may change.
            float phase = Time.time % pingSeconds / pingSeconds, thr = threshold, glow = baseGlow;
            processing = true;
            Task.Run(() => Process(phase, thr, glow));
        }

        /// <summary>
        /// Applies a 3×3 box average with border pixels clamped. src and dst must be different
        /// arrays.
        /// </summary>
        void Blur3(float[] src, float[] dst)
        {
            for (int y = 0; y < h; y++)
            {
                int y0 = Mathf.Max(0, y - 1), y2 = Mathf.Min(h - 1, y + 1);
                for (int x = 0; x < w; x++)
                {
                    int x0 = Mathf.Max(0, x - 1), x2 = Mathf.Min(w - 1, x + 1);
                    dst[y * w + x] = (src[y0 * w + x0] + src[y0 * w + x] + src[y0 * w + x2]
                                    + src[y * w + x0] + src[y * w + x] + src[y * w + x2]
                                    + src[y2 * w + x0] + src[y2 * w + x] + src[y2 * w + x2]) / 9f;
                }
            }
        }

        void Process(float phase, float thr, float glow)
        {
            try
            {
                int n = w * h;
                // Green is weighted twice. Dividing by 1020 (4 × 255) keeps luminance in 0..1.
                for (int i = 0; i < n; i++) { int k = i * 4; tmp[i] = (raw[k] + raw[k + 1] * 2 + raw[k + 2]) / 1020f; } // яркость
                Blur3(tmp, lum); Blur3(lum, tmp);               // размывание: иначе блики на полированном
                for (int y = 0; y < h; y++)                     // дают ложные границы в Sobel
                {
                    int y0 = Mathf.Max(0, y - 1), y2 = Mathf.Min(h - 1, y + 1);
                    for (int x = 0; x < w; x++)
                    {
                        int x0 = Mathf.Max(0, x - 1), x2 = Mathf.Min(w - 1, x + 1);
                        float gx = -tmp[y0 * w + x0] - 2 * tmp[y * w + x0] - tmp[y2 * w + x0]
                                 + tmp[y0 * w + x2] + 2 * tmp[y * w + x2] + tmp[y2 * w + x2];
                        float gy = -tmp[y0 * w + x0] - 2 * tmp[y0 * w + x] - tmp[y0 * w + x2]
                                 + tmp[y2 * w + x0] + 2 * tmp[y2 * w + x] + tmp[y2 * w + x2];
                        mag[y * w + x] = Mathf.Sqrt(gx * gx + gy * gy);
                    }
                }
                // Radius reaches 1.35, so the ring passes the corners at distance 1 before the
                // cycle restarts.
                float radius = phase * 1.35f;
                for (int i = 0; i < n; i++)
                {
                    // Smoothstep of the magnitude above thr over a 0.4 range: mag = thr + 0.2
                    // gives e = 0.5 and edge = 0.5.
                    float e = Mathf.Clamp01((mag[i] - thr) / 0.4f);
                    float edge = e * e * (3 - 2 * e);
                    float d = distNorm[i];
                    // кольцо расходится от центра, за ним свечение угасает
                    float ping = d <= radius ? Mathf.Clamp01(1f - (radius - d) / 0.5f) : 0f;
                    aMap[i] = edge * (glow + (1 - glow) * ping);
                }
                Blur3(aMap, aBlur);             // линия потолще, без мигания
                for (int i = 0; i < n; i++)
                {
                    // Tripling after the blur restores alpha lost to averaging. Only alpha varies,
                    // and the colour is fixed.
                    float a = Mathf.Clamp01(aBlur[i] * 3f);
                    pixels[i] = new Color32(190, 255, 255, (byte)(a * 255));
                }
                frameReady = true;
            }
            catch (Exception e) { Debug.LogError("VendingMachine echo: " + e); processing = false; }
        }
        void OnDestroy()
        {
            ready = false;
            if (rt != null) { rt.Release(); Destroy(rt); }
            if (edgeTex != null) Destroy(edgeTex);
        }
    }
}
