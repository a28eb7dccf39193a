namespace CylaTix.Core;

/// <summary>
/// Decides which second speech model ("ear") to keep warm next to the primary
/// one, and whether it may be released while idle.
/// </summary>
public static class WarmEarPolicy
{
    /// <summary>
    /// The second ear for a session: Parakeet for a CJK session, SenseVoice otherwise.
    /// </summary>
    public static SecondEar SecondEarFor(bool sessionIsCJK)
        => sessionIsCJK ? SecondEar.Parakeet : SecondEar.SenseVoice;

    /// <summary>
    /// Idle time (10 minutes) after which the WarmWithIdleRelease tier frees the second ear.
    /// </summary>
    public const double IdleReleaseSeconds = 600;

    /// <summary>
    /// 16UL &lt;&lt; 30 is 17,179,869,184 bytes; exactly 16 GB already counts as AlwaysWarm.
    /// </summary>
    public static Tier TierFor(ulong memoryBytes)
        // Under 16 GB of system memory the second ear is released when idle;
        // from 16 GB on both ears stay resident.
        => memoryBytes < 16UL << 30 ? Tier.WarmWithIdleRelease : Tier.AlwaysWarm;

    /// <summary>
    /// AlwaysWarm never releases; the idle limit is inclusive, so 600 seconds idle already
    /// releases.
    /// </summary>
    public static bool ShouldRelease(Tier tier, double idleSeconds)
        => tier == Tier.WarmWithIdleRelease && idleSeconds >= IdleReleaseSeconds;

    /// <summary>
    /// The fleet flag key for this hardware cohort, split at 8 GB of system memory
    /// so each cohort reads its own flag.
    /// </summary>
    public static string FleetFlagKey(ulong memoryBytes)
        => memoryBytes <= 8UL << 30 ? "warm_ear_low_mem" : "warm_ear_high_mem";

    /// <summary>
    /// Tier follows the 16 GB split in TierFor, not the 8 GB split of FleetFlagKey, so a 12 GB
    /// machine reads the high-memory flag yet still releases when idle.
    /// </summary>
    public enum Tier
    {
        /// <summary>≥ 16 GB: both ears resident for the whole process lifetime.</summary>
        AlwaysWarm,
        /// <summary>&lt; 16 GB: the second ear is released after IdleReleaseSeconds idle.</summary>
        WarmWithIdleRelease
    }

    /// <summary>
    /// Parakeet is chosen for CJK sessions and SenseVoice for all others.
    /// </summary>
    public enum SecondEar { SenseVoice, Parakeet }
}
