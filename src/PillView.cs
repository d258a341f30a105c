/*
 * Each LateUpdate hides every renderer on the object except particle renderers and those under the
 * VM_PillLook child, so only that child stays visible.
 */
using UnityEngine;

namespace VendingMachineMod
{
    public class PillView : MonoBehaviour
    {
        Transform look;

        void Awake() { look = transform.Find("VM_PillLook"); }

        void LateUpdate()
        {
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                if (r.GetType().Name == "ParticleSystemRenderer") continue;
                if (look != null && r.transform.IsChildOf(look)) continue;
                if (r.enabled) r.enabled = false;
            }
        }
    }
}
