// Stands in for the host game's afflictions (namespace Peak.Afflictions): the Affliction base and
// the over-time / one-shot kinds src/Runtime inspects. The empty Peak namespace is here because
// src/Runtime imports it. Written from the callers in src/Runtime only.
namespace Peak
{
    /// <summary>Stand-in only: keeps the namespace present (src/Runtime imports it).</summary>
    public static class NamespaceAnchor { }
}

namespace Peak.Afflictions
{
    /// <summary>A lasting effect held in CharacterAfflictions.afflictionList.</summary>
    public class Affliction
    {
        public enum AfflictionType
        {
            Generic,
            InfiniteStamina,
            Bleeding,
            CatchingAFlight,
            Thorns,
            PoisonOverTime,
            ZombieBite,
            AdjustColdOverTime,
            AdjustDrowsyOverTime,
            AdjustStatus,
            AdjustStatusOverTime,
            Exhaustion,
        }

        public AfflictionType type;

        public Affliction() { }
        public Affliction(AfflictionType type) { this.type = type; }

        public virtual AfflictionType GetAfflictionType() => type;
    }

    public class Affliction_PoisonOverTime : Affliction
    {
        public float statusPerSecond;
        public override AfflictionType GetAfflictionType() => AfflictionType.PoisonOverTime;
    }

    public class Affliction_ZombieBite : Affliction
    {
        public float statusPerSecond;
        public override AfflictionType GetAfflictionType() => AfflictionType.ZombieBite;
    }

    public class Affliction_AdjustColdOverTime : Affliction
    {
        public float statusPerSecond;
        public override AfflictionType GetAfflictionType() => AfflictionType.AdjustColdOverTime;
    }

    public class Affliction_AdjustDrowsyOverTime : Affliction
    {
        public float statusPerSecond;
        public override AfflictionType GetAfflictionType() => AfflictionType.AdjustDrowsyOverTime;
    }

    public class Affliction_AdjustStatusOverTime : Affliction
    {
        public float statusPerSecond;
        public override AfflictionType GetAfflictionType() => AfflictionType.AdjustStatusOverTime;
    }

    public class Affliction_AdjustStatus : Affliction
    {
        public float statusAmount;
        public override AfflictionType GetAfflictionType() => AfflictionType.AdjustStatus;
    }

    public class Affliction_Exhaustion : Affliction
    {
        public float drainAmount;
        public override AfflictionType GetAfflictionType() => AfflictionType.Exhaustion;
    }
}
