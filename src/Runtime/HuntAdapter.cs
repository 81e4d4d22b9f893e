using HuntMod.Core;

namespace HuntMod.Runtime;

/// <summary>
/// The game as HuntPlugin drives it. It is also the engine's combat world, so the host checks
/// knife and dart hits against the same adapter.
/// </summary>
public interface IHuntGameAdapter : ICombatWorld
{
    /// <summary>
    /// Full mode may start. A flow-only snapshot needs only FlowReady.
    /// </summary>
    bool Ready { get; }
    bool FlowReady { get; }
    /// <summary>
    /// Why Ready is false; shown in LastMessage and logged once while the mode waits.
    /// </summary>
    string MissingFeatures { get; }
    bool IsLoaded(int actor);
    void ApplyLocalState(HuntSnapshot snapshot, int actor, double now, EffectJournal journal);
    /// <summary>
    /// Undoes whatever ApplyLocalState did to the local player.
    /// </summary>
    void RestoreLocalState();
}

/// <summary>
/// Held by HuntPlugin until Awake attaches NativeFlowAdapter, and kept only if that Attach is
/// refused. It is never ready, applies nothing and refuses every combat check.
/// </summary>
internal sealed class PendingGameAdapter : IHuntGameAdapter
{
    public bool Ready { get { return false; } }
    public bool FlowReady { get { return false; } }
    public string MissingFeatures { get { return "等待原生适配器接入"; } }
    public bool IsLoaded(int actor) { return false; }
    public void ApplyLocalState(HuntSnapshot snapshot, int actor, double now, EffectJournal journal) { }
    public void RestoreLocalState() { }
    public bool ValidateAttack(int attacker, int target, HuntWeapon weapon, out string reason) { reason = "adapter-not-attached"; return false; }
    public bool ValidateDartShot(int attacker, int reportedTarget, out int actualTarget, out string reason) { actualTarget = 0; reason = "adapter-not-attached"; return false; }
    public bool TryGetPosition(int actor, out HuntPosition position) { position = default; return false; }
}
