/*
 * Each LateUpdate hides every renderer on the item except particle renderers and those under the
 * VM_CarpetRoll child. It shows the roll only while its holder isn't riding and rocks it up to 4°
 * about Z.
 */
using UnityEngine;

namespace VendingMachineMod
{
    public class CarpetView : MonoBehaviour
    {
        Item item;
        Transform roll;
        Renderer[] own;

        void Awake()
        {
            item = GetComponent<Item>();
            roll = transform.Find("VM_CarpetRoll");
            // The roll's renderers are gathered once, so only those present at Awake are toggled
            // by the riding check.
            own = roll != null ? roll.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
        }

        void LateUpdate()
        {
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                if (r.GetType().Name == "ParticleSystemRenderer") continue;     // держатель выключает и системы
                if (roll != null && r.transform.IsChildOf(roll)) continue;
                if (r.enabled) r.enabled = false;
            }
            if (roll == null) return;
            bool riding = item != null && item.holderCharacter != null && Plugin.IsRiding(item.holderCharacter);
            foreach (var r in own) r.enabled = !riding;
            roll.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(Time.time * 2.3f) * 4f);
        }
    }
}
