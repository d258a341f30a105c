/*
 * Builds a rideable rug in Start as a dynamic 28×16 grid mesh with four capsule tassels. Every
 * LateUpdate then turns it toward the local camera or the rider's hip, eases it to 1.05 below the
 * rider's center and scales it in or out. It also rewrites the vertex heights for a travelling
 * wave, a side ripple, a raised front edge and curled sides. After Vanish it shrinks over 0.35 s
 * and destroys itself after 0.4 s, or at once if the rider is null.
 */
using UnityEngine;

namespace VendingMachineMod
{
    /// <summary>
    /// Ковёр, на котором ездят: волна едет назад по полу, корма и хвостики
    /// плещутся, передняя кромка чуть приподнята. Вершины двигаются каждый
    /// кадр, поэтому это настоящий Mesh.
    /// </summary>
    public class CarpetRide : MonoBehaviour
    {
        public Character rider;
        Mesh mesh;
        Material ropeMat;
        Vector3[] baseVerts, verts;
        Renderer rend;
        Transform[] tassels;
        float born;
        /// <summary>
        /// Holds the time of the first Vanish call, and -1 means not vanishing. Later calls keep
        /// the first time.
        /// </summary>
        float vanishAt = -1f;
        /// <summary>
        /// The grid is 28×16 vertices, 27×15 quads, 810 triangles. Length runs along local Z
        /// and Width along X.
        /// </summary>
        const int LengthVerts = 28, WidthVerts = 16;
        const float Length = 1.7f, Width = 1.1f;

        void Start()
        {
            born = Time.time;
            var mf = gameObject.AddComponent<MeshFilter>();
            rend = gameObject.AddComponent<MeshRenderer>();
            rend.sharedMaterial = Plugin.GetRugMat();
            mesh = new Mesh { name = "CarpetMesh" };
            mesh.MarkDynamic();
            baseVerts = new Vector3[LengthVerts * WidthVerts];
            var uv = new Vector2[LengthVerts * WidthVerts];
            for (int j = 0; j < WidthVerts; j++) for (int i = 0; i < LengthVerts; i++)
                {
                    float u = i / (LengthVerts - 1f), v = j / (WidthVerts - 1f);
                    // Vertex index is j * LengthVerts + i, so i runs along the length. u in 0..1
                    // maps to Z from -0.85 to 0.85, and v maps to X from -0.55 to 0.55.
                    baseVerts[j * LengthVerts + i] = new Vector3((v - .5f) * Width, 0f, (u - .5f) * Length);
                    uv[j * LengthVerts + i] = new Vector2(u, v);
                }
            var tris = new System.Collections.Generic.List<int>();
            for (int j = 0; j < WidthVerts - 1; j++) for (int i = 0; i < LengthVerts - 1; i++)
                {
                    // Corners a (i,j), b (i+1,j), c (i,j+1) and d (i+1,j+1) make two triangles per
                    // quad.
                    int a = j * LengthVerts + i, b = a + 1, c = a + LengthVerts, d = c + 1;
                    tris.AddRange(new[] { a, c, b, b, c, d });
                }
            // Each frame writes into verts and recomputes heights from the flat baseVerts, so the
            // offsets never accumulate.
            verts = (Vector3[])baseVerts.Clone();
            mesh.vertices = verts; mesh.uv = uv; mesh.triangles = tris.ToArray();
            mesh.RecalculateNormals();
            mf.sharedMesh = mesh;
            // Tassels use an untextured, tan-tinted copy of the rug material that this component
            // owns.
            ropeMat = new Material(Plugin.GetRugMat()) { mainTexture = null, color = new Color(.95f, .85f, .55f) };
            if (ropeMat.HasProperty("_BaseMap")) ropeMat.SetTexture("_BaseMap", null);  // в URP текстура лежит в _BaseMap
            tassels = new Transform[4];
            for (int i = 0; i < 4; i++)
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                Destroy(go.GetComponent<Collider>());
                go.transform.SetParent(transform, false);
                go.transform.localScale = new Vector3(.05f, .07f, .05f);
                go.GetComponent<Renderer>().sharedMaterial = ropeMat;
                tassels[i] = go.transform;
            }
        }

        public void Vanish() { if (vanishAt < 0) vanishAt = Time.time; }

        void LateUpdate()
        {
            if (rider == null || (vanishAt > 0 && Time.time - vanishAt > 0.4f)) { Destroy(gameObject); return; }

            Vector3 fwd = Vector3.forward;
            var cam = Plugin.GetCam();
            if (rider.IsLocal && cam != null) fwd = cam.transform.forward;
            else { var r = Plugin.GetRig(rider, BodypartType.Hip); if (r != null) fwd = r.transform.forward; }
            fwd.y = 0f;
            if (fwd.sqrMagnitude < .001f) fwd = Vector3.forward;
            var want = Quaternion.LookRotation(fwd.normalized);
            // 1 - exp(-k·dt) gives smoothing that doesn't depend on frame rate: with k = 8 at 60
            // fps each frame closes about 12.5% of the gap.
            transform.rotation = Quaternion.Slerp(transform.rotation, want, 1f - Mathf.Exp(-8f * Time.deltaTime));
            var target = rider.Center + Vector3.down * 1.05f;
            // A position of exactly zero counts as unplaced and snaps straight to the target
            // instead of sliding in from the origin.
            transform.position = Vector3.Lerp(transform.position == Vector3.zero ? target : transform.position,
                target, 1f - Mathf.Exp(-20f * Time.deltaTime));

            float grow = Mathf.Clamp01((Time.time - born) / .35f);
            // While vanishing, grow runs from 1 back to 0 over 0.35 s. X shrinks toward 0.2 and Z
            // toward 0.05 of full size.
            if (vanishAt > 0) grow = 1f - Mathf.Clamp01((Time.time - vanishAt) / .35f);
            transform.localScale = new Vector3(Mathf.Lerp(.2f, 1f, grow), 1f, Mathf.Lerp(.05f, 1f, grow));

            float t = Time.time;
            // у местного игрока волна сильнее по мере износа ковра
            float hp = rider.IsLocal ? Plugin.LocalCarpetHp01() : 1f;
            // Wave amplitude goes from 0.05 at full carpet health to 0.1 at zero.
            float wob = .05f + (1f - hp) * .05f;
            for (int k = 0; k < verts.Length; k++)
            {
                var p = baseVerts[k];
                float u = p.z / Length + .5f;
                // волна бежит по телу назад (в -forward)
                float wave = Mathf.Sin(u * 9f - t * 7f) * wob * (.4f + u);
                float ripple = Mathf.Sin(p.x * 4f + t * 3f) * .015f;
                // передний кончик поднят
                float bow = Mathf.Pow(Mathf.Max(0f, u - 0.8f) / 0.2f, 2f) * 0.22f;
                float side = Mathf.Abs(p.x) / (Width * 0.5f);
                // Lifts the long edges by up to 0.04 at |x| = Width/2.
                verts[k] = new Vector3(p.x, wave + ripple + bow + side * side * 0.04f, p.z);
            }
            mesh.vertices = verts;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            for (int i = 0; i < 4; i++)
            {
                // Bit 0 of i picks the back or front end and bit 1 picks the side, so i from 0 to
                // 3 covers all four corners.
                int cx = (i & 1) == 0 ? 0 : LengthVerts - 1, cz = (i & 2) == 0 ? 0 : WidthVerts - 1;
                var pt = verts[cz * LengthVerts + cx];
                tassels[i].localPosition = pt + new Vector3(0f, -.06f, cx == 0 ? -.06f : .06f);
                tassels[i].localRotation = Quaternion.Euler(Mathf.Sin(t * 8f + i) * 25f, 0f, Mathf.Cos(t * 6f + i) * 20f);
            }
            // Below 0.2 health the rug blinks, hidden for 30% of each 1/8-second cycle.
            if (rend != null) rend.enabled = hp > .2f || Mathf.Repeat(t * 8f, 1f) > .3f;
        }

        void OnDestroy() { if (mesh != null) Destroy(mesh); if (ropeMat != null) Destroy(ropeMat); }
    }
}
