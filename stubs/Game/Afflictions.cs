// Stand-in for the game's statuses and afflictions (CharacterAfflictions, Peak.Afflictions).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using UnityEngine;

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Curse, Drowsy, Weight, Hot }

    public Character character;
    public List<Affliction> afflictionList = new();
    readonly float[] statuses = new float[8];

    public float GetCurrentStatus(STATUSTYPE t) => statuses[(int)t];

    public void SetStatus(STATUSTYPE statusType, float amount, bool pushStatus = true) =>
        statuses[(int)statusType] = Mathf.Clamp01(amount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddStatus(STATUSTYPE statusType, float amount, bool fromRPC = false) =>
        SetStatus(statusType, GetCurrentStatus(statusType) + amount);

    // Stand-in rule: each carried item weighs 0.025 of the bar per unit of its carry weight.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWeight()
    {
        int total = 0;
        foreach (var slot in character.player.itemSlots)
            if (!slot.IsEmpty()) total += slot.prefab.carryWeight;
        SetStatus(STATUSTYPE.Weight, total * 0.025f);
    }

    public void AddAffliction(Affliction affliction, bool fromRPC = false) => afflictionList.Add(affliction);

    public void RemoveAffliction(Affliction.AfflictionType type) =>
        afflictionList.RemoveAll(a => a.GetAfflictionType() == type);

    // Stand-in rules: afflictions tick down and end; hunger rises 0.001 a second unless a NoHunger affliction holds it.
    void Update()
    {
        if (character.data.dead) return;
        foreach (var a in afflictionList.ToArray())
        {
            a.timeElapsed += Time.deltaTime;
            if (a.timeElapsed >= a.totalTime) afflictionList.Remove(a);
        }
        if (!afflictionList.Exists(a => a is Affliction_NoHunger)) AddStatus(STATUSTYPE.Hunger, 0.001f * Time.deltaTime);
    }
}

namespace Peak.Afflictions
{
    public abstract class Affliction
    {
        public enum AfflictionType { NoHunger, FasterBoi }
        public float totalTime;
        public float timeElapsed;
        public abstract AfflictionType GetAfflictionType();
    }

    public class Affliction_NoHunger : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.NoHunger;
    }

    public class Affliction_FasterBoi : Affliction
    {
        // Added to 1 as the walking speed's factor.
        public float moveSpeedMod;
        public override AfflictionType GetAfflictionType() => AfflictionType.FasterBoi;
    }
}
