/*
 * Keeps the local player's character in step with the hunt mod's shared snapshot.
 * NativeOwnedStatus binds to the local character on each Apply, writes the planned petrify amount
 * through SetPetrify and steps burst and protection visuals. The Harmony patches fetch the active
 * status through OwnedStatusHooks and scale or block the game's values only for that bound, live
 * body. Climb patches open a scope in a prefix and close it in a finalizer, so a multiplier or
 * field change lasts for one game call, even one that throws. The writing counter marks the mod's
 * own petrify writes, so the SetPetrify hooks neither block them nor report them as native
 * changes.
 */
using HarmonyLib;
using HuntMod.Core;
using Photon.Pun;
using UnityEngine;

namespace HuntMod.Runtime
{
    /// <summary>
    /// Holds the binding to one local character and answers every per-character query with neutral
    /// values for any other character.
    /// </summary>
    internal sealed class NativeOwnedStatus
    {
        /// <summary>
        /// Plans petrify targets and records each write outcome, native change and revive, so
        /// reports and receipts can be checked against the live amount.
        /// </summary>
        private readonly OwnerPetrifySync sync = new OwnerPetrifySync();
        private readonly NativeBurstVisuals visuals = new NativeBurstVisuals();
        private readonly NativeProtectionVisuals protectionVisuals = new NativeProtectionVisuals();
        /// <summary>
        /// Claim hands out the bond stamina owed for a snapshot; only positive amounts are added to
        /// the character.
        /// </summary>
        private readonly SurvivorBondStaminaGrantTracker bondGrants = new SurvivorBondStaminaGrantTracker();
        /// <summary>
        /// writing is a depth counter rather than a flag, so a write nested inside another marked
        /// write keeps Applying true until the outermost one finishes.
        /// </summary>
        private Character owner; private int writing;
        internal bool Applying { get { return writing > 0; } }
        /// <summary>
        /// Any of the four plugin conditions failing makes Owns false for every character and makes
        /// Apply restore and unbind.
        /// </summary>
        private static bool Fresh { get { return HuntApi.Plugin != null && HuntApi.Plugin.isActiveAndEnabled && HuntApi.Plugin.Fresh && HuntApi.Plugin.AdapterReady; } }
        /// <summary>
        /// Only the current local character with data and a network view holding a positive ViewID
        /// counts as a usable body.
        /// </summary>
        private static bool Body(Character ch) { return ch != null && ch == Character.localCharacter && ch.IsLocal && ch.data != null && ch.photonView != null && ch.photonView.ViewID > 0; }
        /// <summary>
        /// Every protection and multiplier query below goes through this, so it also requires the
        /// character to be the bound owner.
        /// </summary>
        internal bool Owns(Character ch) { return Fresh && ch == owner && Body(ch); }
        private static int Actor(Character ch) { return ch.photonView.OwnerActorNr; }
        internal void Apply(HuntSnapshot state, int actor, EffectJournal journal)
        {
            Character local = Character.localCharacter;
            // When the local character changes, the old owner is restored first so its cleanup
            // write lands on the old body before rebinding.
            if (local != owner) { Restore(); owner = local; }
            // Outside an enabled, fully simulated, running hunt, all effects are undone and the
            // owner is cleared.
            if (!Fresh || state == null || !state.Enabled || state.FlowOnly || state.Phase == HuntPhase.Lobby || state.Phase == HuntPhase.Suspended) { Restore(); return; }
            if (state.Phase == HuntPhase.Finished)
            {
                Restore();
                HuntPlayer final = state.Find(actor);
                // Restore has just cleared the owner; it is bound again only for a
                // summit-protected player on the finale map, so Owns-based queries keep answering
                // for that player after the finish.
                if (Body(local) && Actor(local) == actor && final != null && final.SummitProtected && NativeFinaleTracker.CurrentMap(state)) owner = local;
                return;
            }
            // For a snapshot of another actor, only the visuals are cleared; the owner binding and
            // petrify value are left alone.
            if (!Body(local) || Actor(local) != actor) { visuals.Restore(owner); protectionVisuals.Restore(); return; }
            writing++;
            // The round reset runs with writing raised, so petrify writes it makes pass the
            // SetPetrify prefix and are not reported back as native changes.
            try { NativeRoundStatusReset.Apply(state, actor, local, journal); } finally { writing--; }
            ApplyBondExtraStamina(state, actor, local);
            // Plan returns no value when the current amount needs no write; dead and warping state
            // are passed so it can hold off.
            int? target = sync.Plan(state, actor, local.data.petrifyAmount, local.data.dead, local.warping);
            if (target.HasValue) Write(state, target.Value);
            // Both visual steps use Photon network time, so timings match the shared timestamps in
            // the snapshot.
            protectionVisuals.Step(state, PhotonNetwork.Time);
            visuals.Step(state, actor, local, PhotonNetwork.Time);
        }
        /// <summary>
        /// state may be null when called from Restore; the write is skipped if the owner is no
        /// longer a usable body.
        /// </summary>
        private void Write(HuntSnapshot state, int amount)
        {
            if (!Body(owner)) return;
            int before = owner.data.petrifyAmount; writing++;
            // The amount read back after SetPetrify goes to ConfirmWrite in the finally block, so
            // sync learns the real result even when the call throws or a hook changes it.
            try { owner.data.SetPetrify(amount); }
            finally { writing--; sync.ConfirmWrite(state, Actor(owner), before, amount, owner.data.petrifyAmount); }
        }
        /// <summary>
        /// Used by the SetPetrify prefix to refuse petrify increases; dead or warping characters
        /// are never protected.
        /// </summary>
        internal bool StoneProtected(Character ch) { return Owns(ch) && !ch.data.dead && !ch.warping && Protection(ch); }
        internal bool BurstProtected(Character ch) { return Owns(ch) && !ch.data.dead && !ch.warping && LocalCombatEffects.BurstProtected(HuntApi.Plugin.CurrentView, Actor(ch), PhotonNetwork.Time); }
        /// <summary>
        /// Same test as StoneProtected but used by the AddStatus patch to refuse status damage.
        /// </summary>
        internal bool DamageProtected(Character ch) { return Owns(ch) && !ch.data.dead && !ch.warping && Protection(ch); }
        private static bool Protection(Character ch)
        {
            // Reads the plugin's current view at call time, not the snapshot last given to Apply;
            // a missing player falls through to the combat-effects branch.
            HuntSnapshot state = HuntApi.Plugin.CurrentView;
            HuntPlayer player = state == null ? null : state.Find(Actor(ch));
            // A summit-protected player off the finale map is protected only while the campfire
            // phase is playing: as a teamed player at camp, during a burst, or in the hunter delay.
            // Every other case uses the combat effects.
            return player != null && player.SummitProtected && !NativeFinaleTracker.CurrentMap(state)
                ? CampfireRules.Playing(state) ? ((player.Team != HuntTeam.None) && player.CampProtected) || PhotonNetwork.Time < player.BurstUntil || state.HunterDelayProtected(Actor(ch), PhotonNetwork.Time) : false
                : LocalCombatEffects.DamageProtected(state, Actor(ch), PhotonNetwork.Time);
        }
        /// <summary>
        /// Walking, both climbing factors, stamina regen and idle climb cost all return the neutral
        /// 1 when the character is not owned, dead or warping.
        /// </summary>
        internal float Walking(Character ch) { return !Owns(ch) || ch.data.dead || ch.warping ? 1f : LocalCombatEffects.Walking(HuntApi.Plugin.CurrentView, Actor(ch), PhotonNetwork.Time); }
        internal float ClimbingCost(Character ch) { return !Owns(ch) || ch.data.dead || ch.warping ? 1f : LocalCombatEffects.ClimbingCost(HuntApi.Plugin.CurrentView, Actor(ch), PhotonNetwork.Time); }
        internal float ClimbingSpeed(Character ch) { return !Owns(ch) || ch.data.dead || ch.warping ? 1f : LocalCombatEffects.ClimbingSpeed(HuntApi.Plugin.CurrentView, Actor(ch), PhotonNetwork.Time); }
        internal float StaminaRegenMultiplier(Character ch) { return !Owns(ch) || ch.data.dead || ch.warping ? 1f : LocalCombatEffects.StaminaRegen(HuntApi.Plugin.CurrentView, Actor(ch), PhotonNetwork.Time); }
        /// <summary>
        /// Called once per Apply for the owned actor, after the round reset.
        /// </summary>
        private void ApplyBondExtraStamina(HuntSnapshot state, int actor, Character ch) { float amount = bondGrants.Claim(state, actor); if (amount > 0f) ch.AddExtraStamina(amount); }
        internal float IdleClimbingCost(Character ch) { return !Owns(ch) || ch.data.dead || ch.warping ? 1f : LocalCombatEffects.IdleClimbingCost(HuntApi.Plugin.CurrentView, Actor(ch), PhotonNetwork.Time); }
        /// <summary>
        /// Fed by the SetPetrify postfix; the mod's own writes, unowned characters and calls that
        /// changed nothing are ignored.
        /// </summary>
        internal void Changed(Character ch, int before, int after)
        {
            if (Applying || !Owns(ch) || before == after) return;
            sync.NativeChanged(HuntApi.Plugin.CurrentView, Actor(ch), before, after);
        }
        /// <summary>
        /// Returns null unless the bound owner is alive, not warping and is the requested actor;
        /// the report carries the owner's ViewID.
        /// </summary>
        internal HuntPetrifyReport Report(HuntSnapshot state, int actor) { return Owns(owner) && !owner.data.dead && !owner.warping && Actor(owner) == actor ? sync.Report(state, actor, owner.photonView.ViewID) : null; }
        /// <summary>
        /// The receipt is filled only when sync confirms the live native amount is the applied one;
        /// it then copies the player's version, epoch and the live amount.
        /// </summary>
        internal void FillReceipt(HuntSnapshot state, int actor, HuntEffectReceipt receipt) { if (receipt == null || !Owns(owner) || owner.data.dead || owner.warping || Actor(owner) != actor || !sync.Applied(state, actor, owner.data.petrifyAmount)) return; HuntPlayer player = state.Find(actor); receipt.PetrifyVersion = player.PetrifyVersion; receipt.PetrifyEpoch = player.PetrifyEpoch; receipt.PetrifyAmount = owner.data.petrifyAmount; }
        /// <summary>
        /// Checks any actor's character, not just the local one: the ViewID, owner actor number and
        /// live petrify amount must all match the report, and the character must not be warping.
        /// </summary>
        internal bool VerifyReport(int actor, HuntPetrifyReport report) { Character ch = NativeFlowAdapter.Find(actor); return report != null && report.Valid && ch != null && ch.data != null && ch.photonView != null && ch.photonView.ViewID == report.ViewId && ch.photonView.OwnerActorNr == actor && !ch.warping && ch.data.petrifyAmount == report.After; }
        /// <summary>
        /// Balanced means the snapshot player has initialized petrify and the live native amount
        /// equals the snapshot value converted by PetrifyAuthority.NativeAmount.
        /// </summary>
        internal bool VerifyBalance(HuntSnapshot state, int actor) { HuntPlayer player = state.Find(actor); Character ch = NativeFlowAdapter.Find(actor); return player != null && player.PetrifyInitialized && ch != null && ch.data != null && !ch.data.dead && !ch.warping && ch.data.petrifyAmount == PetrifyAuthority.NativeAmount(player.Petrify); }
        /// <summary>
        /// Rebinds to the reviving body, plans as if dead so no normal target is chosen, records
        /// the revive version, then writes zero.
        /// </summary>
        internal void ClearForRevive(Character ch, int version) { if (!Body(ch)) return; if (ch != owner) { Restore(); owner = ch; } HuntSnapshot state = HuntApi.Plugin.CurrentView; sync.Plan(state, Actor(ch), ch.data.petrifyAmount, true, ch.warping); sync.ReviveStarted(version); Write(state, 0); }
        /// <summary>
        /// Visuals are restored before owner is cleared because NativeBurstVisuals.Restore needs
        /// the old owner.
        /// </summary>
        internal void Restore()
        {
            protectionVisuals.Restore();
            visuals.Restore(owner);
            // Writes only when the cleanup target differs from the live amount; the write passes a
            // null state.
            if (Body(owner)) { int raw = owner.data.petrifyAmount, clean = sync.CleanupTarget(raw); if (clean != raw) Write(null, clean); }
            owner = null; sync.ResetOwner();
        }
    }
    /// <summary>
    /// Null when no flow adapter is active; every patch checks for null and then leaves the game's
    /// behaviour untouched.
    /// </summary>
    internal static class OwnedStatusHooks
    { internal static NativeOwnedStatus Status { get { return NativeFlowAdapter.Active == null ? null : NativeFlowAdapter.Active.Status; } } }
    [HarmonyPatch(typeof(CharacterData), "SetPetrify")]
    internal static class HuntNativePetrifyChange
    {
        /// <summary>
        /// Returning false skips SetPetrify only for a raise on a stone-protected owned character
        /// outside the mod's own writes: 3 to 5 while protected is refused, 3 to 1 always runs.
        /// __state hands the old amount to the postfix.
        /// </summary>
        private static bool Prefix(CharacterData __instance, int amount, out int __state)
        { __state = __instance.petrifyAmount; NativeOwnedStatus s = OwnedStatusHooks.Status; return s == null || s.Applying || amount <= __state || !s.StoneProtected(__instance.GetComponentInParent<Character>()); }
        /// <summary>
        /// Harmony runs this even when the prefix skipped the call; the amount is then unchanged
        /// and Changed ignores it.
        /// </summary>
        private static void Postfix(CharacterData __instance, int __state) { NativeOwnedStatus s = OwnedStatusHooks.Status; if (s != null) s.Changed(__instance.GetComponentInParent<Character>(), __state, __instance.petrifyAmount); }
    }
    /// <summary>
    /// Forces the infiniteStam getter to true for the owned character while a burst protects it.
    /// </summary>
    [HarmonyPatch(typeof(Character), "get_infiniteStam")]
    internal static class HuntBurstInfiniteStamina
    { private static void Postfix(Character __instance, ref bool __result) { NativeOwnedStatus s = OwnedStatusHooks.Status; if (s != null && s.BurstProtected(__instance)) __result = true; } }
    /// <summary>
    /// Refuses a positive status gain and reports false while the character is damage protected;
    /// ignoreInvincibility and the two listed status type values always pass through.
    /// </summary>
    [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
    internal static class HuntBurstInvincibility
    { private static bool Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, float amount, bool ignoreInvincibility, ref bool __result) { NativeOwnedStatus s = OwnedStatusHooks.Status; if (s == null || amount <= 0f || ignoreInvincibility || statusType == (CharacterAfflictions.STATUSTYPE)5 || statusType == (CharacterAfflictions.STATUSTYPE)13 || !s.DamageProtected(__instance.GetComponentInParent<Character>())) return true; __result = false; return false; } }
    /// <summary>
    /// Scales movement force by the walking multiplier, which is 1 for unowned characters.
    /// </summary>
    [HarmonyPatch(typeof(CharacterMovement), "GetMovementForce")]
    internal static class HuntDartWalking
    { private static void Postfix(CharacterMovement __instance, ref float __result) { NativeOwnedStatus s = OwnedStatusHooks.Status; if (s != null) __result *= s.Walking(__instance.GetComponentInParent<Character>()); } }
    [HarmonyPatch(typeof(Character), "AddStamina")]
    internal static class HuntBondStaminaRegen
    {
        /// <summary>
        /// Only the passive regen call is scaled, recognised by add lying within 1% of
        /// fixedDeltaTime times 0.2: at a step of 0.02, passive is 0.004, so add from 0.00396 to
        /// 0.00404 is scaled and a grant of 0.5 is not.
        /// </summary>
        private static void Prefix(Character __instance, ref float add)
        {
            if (__instance == null || !__instance.IsLocal || add <= 0f) return;
            float passive = Time.fixedDeltaTime * 0.2f;
            if (passive <= 0f || Mathf.Abs(add - passive) > passive * 0.01f) return;
            NativeOwnedStatus s = OwnedStatusHooks.Status; if (s != null) add *= s.StaminaRegenMultiplier(__instance);
        }
    }
    /// <summary>
    /// Shares one static multiplier across open scopes for one character at a time; nested scopes
    /// for that character stack, while a different character gets no scope.
    /// </summary>
    internal sealed class HuntClimbCostScope : System.IDisposable
    {
        private static float multiplier = 1f; private static Character current; private static int depth;
        private Character owner; private float previousMultiplier;
        internal static HuntClimbCostScope Enter(Character ch) { NativeOwnedStatus s = OwnedStatusHooks.Status; return s == null ? null : Enter(ch, s.ClimbingCost(ch)); }
        internal static HuntClimbCostScope EnterVine(CharacterVineClimbing vine)
        {
            Character ch = vine.GetComponentInParent<Character>(); NativeOwnedStatus s = OwnedStatusHooks.Status;
            if (ch == null || s == null) return null;
            float amount = s.ClimbingCost(ch);
            // On a vine with idle vertical input and not sliding, the idle climbing cost is
            // multiplied on top of the base cost.
            if (ch.data != null && ch.data.isVineClimbing && ch.input != null && LocalCombatEffects.IdleClimbInput(ch.input.movementInput.y) && !vine.Sliding()) amount *= s.IdleClimbingCost(ch);
            return Enter(ch, amount);
        }
        private static HuntClimbCostScope Enter(Character ch, float amount)
        {
            // A neutral amount needs no scope, and a scope open for another character blocks this
            // one, so null is returned.
            if (ch == null || amount == 1f || depth > 0 && current != ch) return null;
            HuntClimbCostScope scope = new HuntClimbCostScope { owner = ch, previousMultiplier = multiplier };
            current = ch; depth++; multiplier = amount; return scope;
        }
        internal static bool Contains(Character ch) { return depth > 0 && current == ch; }
        internal static float Multiplier(Character ch) { return Contains(ch) ? multiplier : 1f; }
        /// <summary>
        /// Puts back the multiplier from before this scope; when the depth reaches zero everything
        /// resets to 1. With an outer 0.5 and an inner 0.8, closing the inner leaves 0.5. Clearing
        /// owner makes a second Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            if (owner == null) return;
            if (current == owner && depth > 0) { depth--; multiplier = previousMultiplier; if (depth == 0) { current = null; multiplier = 1f; } }
            owner = null;
        }
        /// <summary>
        /// Used as a Harmony finalizer body: it closes the scope and returns the exception
        /// unchanged, so it still propagates.
        /// </summary>
        internal static System.Exception Finish(HuntClimbCostScope scope, System.Exception error) { if (scope != null) scope.Dispose(); return error; }
    }
    /// <summary>
    /// Scales only positive stamina usage made inside an open cost scope for this character.
    /// </summary>
    [HarmonyPatch(typeof(Character), "UseStamina")]
    internal static class HuntDartClimbingCost
    { private static void Prefix(Character __instance, ref float usage) { NativeOwnedStatus s = OwnedStatusHooks.Status; if (s != null && usage > 0f && HuntClimbCostScope.Contains(__instance)) usage *= HuntClimbCostScope.Multiplier(__instance); } }
    /// <summary>
    /// Multiplies climbing fields on a component for the length of one game call and then undoes
    /// the change.
    /// </summary>
    internal sealed class HuntClimbFieldScope : System.IDisposable
    {
        private System.Action restore;
        /// <summary>
        /// If the field still holds the scaled value, the original comes back; otherwise the game
        /// changed it during the call, and only the added part is removed. Original 2 with
        /// multiplier 1.5 is set to 3; if the game moves it to 4, restore gives 4 - 2 × 0.5 = 3.
        /// </summary>
        private static float RestoreField(float current, float original, float multiplier) { return current == original * multiplier ? original : current - original * (multiplier - 1f); }
        private static float Multiplier(Component component) { NativeOwnedStatus s = OwnedStatusHooks.Status; return s == null ? 1f : s.ClimbingCost(component.GetComponentInParent<Character>()); }
        internal static HuntClimbFieldScope Wall(CharacterClimbing cl)
        {
            float m = Multiplier(cl); if (m == 1f) return null;
            // The originals are captured before scaling so the restore delegate can undo exactly
            // this scale.
            float min = cl.minStaminaUsage, max = cl.maxStaminaUsage; cl.minStaminaUsage = min * m; cl.maxStaminaUsage = max * m;
            return new HuntClimbFieldScope { restore = delegate { if (cl != null) { cl.minStaminaUsage = RestoreField(cl.minStaminaUsage, min, m); cl.maxStaminaUsage = RestoreField(cl.maxStaminaUsage, max, m); } } };
        }
        internal static HuntClimbFieldScope Rope(CharacterRopeHandling rope)
        {
            // idleMultiplier starts at the base cost and gains the idle factor only while rope
            // climbing with idle input; speed is tracked apart because it scales climbSpeedMod,
            // not stamina.
            float m = Multiplier(rope), idleMultiplier = m;
            Character ch = rope.GetComponentInParent<Character>(); NativeOwnedStatus s = OwnedStatusHooks.Status;
            float speed = s == null || ch == null ? 1f : s.ClimbingSpeed(ch);
            if (s != null && ch != null && ch.data != null && ch.data.isRopeClimbing && ch.input != null && LocalCombatEffects.IdleClimbInput(ch.input.movementInput.y)) idleMultiplier *= s.IdleClimbingCost(ch);
            // No scope is made when all three factors are neutral.
            if (m == 1f && idleMultiplier == 1f && speed == 1f) return null;
            float idle = rope.staminaUsage, up = rope.staminaUsageUp, grab = rope.staminaUsageGrab, climbSpeedMod = rope.climbSpeedMod;
            rope.staminaUsage = idle * idleMultiplier; rope.staminaUsageUp = up * m; rope.staminaUsageGrab = grab * m; rope.climbSpeedMod = climbSpeedMod * speed;
            return new HuntClimbFieldScope { restore = delegate { if (rope != null) { rope.staminaUsage = RestoreField(rope.staminaUsage, idle, idleMultiplier); rope.staminaUsageUp = RestoreField(rope.staminaUsageUp, up, m); rope.staminaUsageGrab = RestoreField(rope.staminaUsageGrab, grab, m); rope.climbSpeedMod = RestoreField(rope.climbSpeedMod, climbSpeedMod, speed); } } };
        }
        /// <summary>
        /// The delegate is taken and cleared before it runs, so a second Dispose restores nothing
        /// twice.
        /// </summary>
        public void Dispose() { System.Action r = restore; restore = null; if (r != null) r(); }
        internal static System.Exception Finish(HuntClimbFieldScope scope, System.Exception error) { if (scope != null) scope.Dispose(); return error; }
    }
    /// <summary>
    /// Scales climbSpeedMod for one FixedUpdate call through read and write delegates, using the
    /// same restore rule as the field scope.
    /// </summary>
    internal sealed class HuntClimbSpeedScope : System.IDisposable
    {
        private System.Action restore;
        private static float Multiplier(Component component) { NativeOwnedStatus s = OwnedStatusHooks.Status; return s == null ? 1f : s.ClimbingSpeed(component.GetComponentInParent<Character>()); }
        private static float RestoreField(float current, float original, float multiplier) { return current == original * multiplier ? original : current - original * (multiplier - 1f); }
        private static HuntClimbSpeedScope Apply(float original, float multiplier, System.Func<float> read, System.Action<float> write)
        {
            if (multiplier == 1f) return null;
            write(original * multiplier);
            // The restore reads the value at close time, so speed changes the game made during the
            // call are kept.
            return new HuntClimbSpeedScope { restore = delegate { float v = read(); write(RestoreField(v, original, multiplier)); } };
        }
        internal static HuntClimbSpeedScope Wall(CharacterClimbing climbing)
        {
            float original = climbing.climbSpeedMod, multiplier = Multiplier(climbing);
            // Both delegates test the component first; once it is gone, read falls back to the
            // original and write does nothing.
            return Apply(original, multiplier, delegate { return climbing == null ? original : climbing.climbSpeedMod; }, delegate(float value) { if (climbing != null) climbing.climbSpeedMod = value; });
        }
        internal static HuntClimbSpeedScope Vine(CharacterVineClimbing vine)
        {
            float original = vine.climbSpeedMod, multiplier = Multiplier(vine);
            return Apply(original, multiplier, delegate { return vine == null ? original : vine.climbSpeedMod; }, delegate(float value) { if (vine != null) vine.climbSpeedMod = value; });
        }
        public void Dispose() { System.Action r = restore; restore = null; if (r != null) r(); }
        internal static System.Exception Finish(HuntClimbSpeedScope scope, System.Exception error) { if (scope != null) scope.Dispose(); return error; }
    }

    /// <summary>
    /// Each patch below opens a scope in its prefix and passes it through __state; the finalizer
    /// closes it whether or not the original method threw.
    /// </summary>
    [HarmonyPatch(typeof(CharacterClimbing), "Update")]
    internal static class HuntWallClimbCost
    { private static void Prefix(CharacterClimbing __instance, out HuntClimbFieldScope __state) { __state = HuntClimbFieldScope.Wall(__instance); } private static System.Exception Finalizer(HuntClimbFieldScope __state, System.Exception __exception) { return HuntClimbFieldScope.Finish(__state, __exception); } }
    /// <summary>
    /// Wall speed is scaled for each physics step, while wall stamina fields are scaled in Update.
    /// </summary>
    [HarmonyPatch(typeof(CharacterClimbing), "FixedUpdate")]
    internal static class HuntWallClimbSpeed
    { private static void Prefix(CharacterClimbing __instance, out HuntClimbSpeedScope __state) { __state = HuntClimbSpeedScope.Wall(__instance); } private static System.Exception Finalizer(HuntClimbSpeedScope __state, System.Exception __exception) { return HuntClimbSpeedScope.Finish(__state, __exception); } }
    /// <summary>
    /// A climb jump's stamina use goes through UseStamina, where the open cost scope scales it.
    /// </summary>
    [HarmonyPatch(typeof(CharacterClimbing), "RPCA_ClimbJump")]
    internal static class HuntClimbJumpCost
    { private static void Prefix(CharacterClimbing __instance, out HuntClimbCostScope __state) { __state = HuntClimbCostScope.Enter(__instance.GetComponentInParent<Character>()); } private static System.Exception Finalizer(HuntClimbCostScope __state, System.Exception __exception) { return HuntClimbCostScope.Finish(__state, __exception); } }
    /// <summary>
    /// Starting a climb is charged through the same cost scope as a climb jump.
    /// </summary>
    [HarmonyPatch(typeof(CharacterClimbing), "StartClimbRpc")]
    internal static class HuntStartClimbCost
    { private static void Prefix(CharacterClimbing __instance, out HuntClimbCostScope __state) { __state = HuntClimbCostScope.Enter(__instance.GetComponentInParent<Character>()); } private static System.Exception Finalizer(HuntClimbCostScope __state, System.Exception __exception) { return HuntClimbCostScope.Finish(__state, __exception); } }
    /// <summary>
    /// Rope stamina and climb speed fields are scaled together for each Update.
    /// </summary>
    [HarmonyPatch(typeof(CharacterRopeHandling), "Update")]
    internal static class HuntRopeClimbCost
    { private static void Prefix(CharacterRopeHandling __instance, out HuntClimbFieldScope __state) { __state = HuntClimbFieldScope.Rope(__instance); } private static System.Exception Finalizer(HuntClimbFieldScope __state, System.Exception __exception) { return HuntClimbFieldScope.Finish(__state, __exception); } }
    /// <summary>
    /// Vine climbing uses the cost scope so that the idle factor can be added.
    /// </summary>
    [HarmonyPatch(typeof(CharacterVineClimbing), "Update")]
    internal static class HuntVineClimbCost
    { private static void Prefix(CharacterVineClimbing __instance, out HuntClimbCostScope __state) { __state = HuntClimbCostScope.EnterVine(__instance); } private static System.Exception Finalizer(HuntClimbCostScope __state, System.Exception __exception) { return HuntClimbCostScope.Finish(__state, __exception); } }
    /// <summary>
    /// Vine speed is scaled for each physics step.
    /// </summary>
    [HarmonyPatch(typeof(CharacterVineClimbing), "FixedUpdate")]
    internal static class HuntVineClimbSpeed
    { private static void Prefix(CharacterVineClimbing __instance, out HuntClimbSpeedScope __state) { __state = HuntClimbSpeedScope.Vine(__instance); } private static System.Exception Finalizer(HuntClimbSpeedScope __state, System.Exception __exception) { return HuntClimbSpeedScope.Finish(__state, __exception); } }
    /// <summary>
    /// Grabbing a vine is charged through the cost scope like starting a wall climb.
    /// </summary>
    [HarmonyPatch(typeof(CharacterVineClimbing), "GrabVineRpc")]
    internal static class HuntGrabVineCost
    { private static void Prefix(CharacterVineClimbing __instance, out HuntClimbCostScope __state) { __state = HuntClimbCostScope.Enter(__instance.GetComponentInParent<Character>()); } private static System.Exception Finalizer(HuntClimbCostScope __state, System.Exception __exception) { return HuntClimbCostScope.Finish(__state, __exception); } }
}
