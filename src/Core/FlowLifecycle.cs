/*
 * Picks one lifecycle transition from a hunt snapshot, the airport and readiness flags, and the
 * run and stage keys, testing the conditions in priority order.
 */
namespace HuntMod.Core;

public static class FlowLifecycle
{
    public static FlowTransition Decide(HuntSnapshot state, bool airport, bool ready, string nativeRun, string stageKey)
    {
        if (state == null || !state.Enabled || state.Phase == HuntPhase.Suspended)
        {
            return FlowTransition.None;
        }
        // Airport is checked before readiness, so a return to the lobby needs no run or stage key.
        if (airport)
        {
            return state.Phase == HuntPhase.Lobby ? FlowTransition.None : FlowTransition.ReturnToLobby;
        }
        if (!ready || string.IsNullOrEmpty(nativeRun) || string.IsNullOrEmpty(stageKey))
        {
            return FlowTransition.None;
        }
        if (state.Phase == HuntPhase.Lobby)
        {
            return FlowTransition.BeginExpedition;
        }
        // A stage belongs to the current run only if its key starts with the run id and a colon,
        // e.g. run "r1" matches "r1:3" but not "r10:3".
        if (!state.StageKey.StartsWith(nativeRun + ":", System.StringComparison.Ordinal))
        {
            return FlowTransition.RestartExpedition;
        }
        return (state.Phase == HuntPhase.Active || state.Phase == HuntPhase.HunterDelay) &&
            stageKey != state.StageKey ? FlowTransition.AdvanceStage : FlowTransition.None;
    }
}
