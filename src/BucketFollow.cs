/*
 * Each LateUpdate places this object above the character's head at a configured height and
 * world-space scale, tilted halfway between world up and the head's up, and destroys it once the
 * head or the character is gone.
 */
using UnityEngine;

namespace VendingMachineMod
{
    /// <summary>
    /// Ведро над головой, покачивается вместе с головой.
    /// </summary>
    public class BucketFollow : MonoBehaviour
    {
        public Transform head;
        public Character who;

        void LateUpdate()
        {
            if (head == null || who == null) { Destroy(gameObject); return; }

            transform.position = who.Head + Vector3.up * Plugin.BucketHeight.Value;
            // масштаб в мировом размере: делим на масштаб родителя
            float want = Plugin.BucketScale.Value;
            var pw = transform.parent != null ? transform.parent.lossyScale : Vector3.one;
            // Local scale is the wanted world size divided by the parent's lossy scale: a wanted
            // 0.5 under a parent scaled 2 gives 0.25. The 0.0001 floor avoids dividing by zero.
            transform.localScale = new Vector3(want / Mathf.Max(0.0001f, pw.x),
                want / Mathf.Max(0.0001f, pw.y),
                want / Mathf.Max(0.0001f, pw.z));
            Vector3 upP = Vector3.Slerp(Vector3.up, head.up, 0.5f);
            Vector3 fwd = Vector3.ProjectOnPlane(head.forward, upP);
            if (fwd.sqrMagnitude < 0.001f) fwd = Vector3.forward;
            transform.rotation = Quaternion.LookRotation(fwd, upP);
        }
    }
}
