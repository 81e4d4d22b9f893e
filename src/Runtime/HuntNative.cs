/*
 * Runs host-checked combat for two bound weapons: a dart on primary use and a knife on secondary
 * use. On the local client, Harmony patches on Item and Action_RaycastDart drive NativeCombat in
 * order: use checks gate the start, a start opens a cast through the plugin, the finish step
 * submits a combat command, and a cancel or end closes the cast. On the master client, ObserveCast
 * records cast signals in the ledger. Execute then holds a per-command context that the Validate
 * methods read, and those methods redo the knife and dart aim with NativeWeaponRays against the
 * live scene. An accepted dart shot is replayed to all clients as RPC_DartImpact, and its prefix
 * strips the native afflictions.
 */
namespace HuntMod.Runtime {
    /// <summary>
    /// Holds two separate groups of state: the local client's cast (localItem, localCast,
    /// finishing, submitted, pending sequences) and the master's command context (context,
    /// contextActor, contextState, emission), which is only set while Execute runs.
    /// </summary>
    internal sealed class NativeCombat {
        private readonly NativeEquipment equipment;
        private HuntMod.Core.HuntSnapshot contextState;
        private HuntMod.Core.HuntCommand context;
        private int contextActor;
        /// <summary>
        /// Set by ValidateDartShot during Execute and used only after the command delegate returns
        /// an accepted result.
        /// </summary>
        private DartEmission emission;
        private Item localItem;
        private HuntMod.Core.HuntCastSignal localCast;
        private bool finishing;
        private bool submitted;
        /// <summary>
        /// A nonzero value blocks LocalCanUse from starting another cast of that weapon until Tick
        /// sees the command acknowledged or five seconds pass.
        /// </summary>
        private long pendingDartSequence;
        private long pendingKnifeSequence;
        private double pendingDartAt;
        private double pendingKnifeAt;
        private readonly HuntMod.Core.WeaponCastLedger casts = new HuntMod.Core.WeaponCastLedger();
        internal NativeCombat(NativeEquipment equipment) { this.equipment = equipment; }
        /// <summary>
        /// Local entry points do nothing unless the plugin exists, is active and enabled, and
        /// reports both Fresh and AdapterReady.
        /// </summary>
        private static bool Running { get { return HuntApi.Plugin != null && HuntApi.Plugin.isActiveAndEnabled && HuntApi.Plugin.Fresh && HuntApi.Plugin.AdapterReady; } }
        private static bool Finite(UnityEngine.Vector3 p) { return new HuntMod.Core.HuntPosition(p.x, p.y, p.z).IsFinite; }
        /// <summary>
        /// Proves that the actor's held item is the bound weapon: a known bond with matching actor
        /// and weapon, held by that character, with a network view the actor owns, and sitting in a
        /// planned loadout slot whose prefab itemID and guid match. Any failed check returns a
        /// default binding.
        /// </summary>
        private HuntMod.Core.NativeWeaponBinding Binding(HuntMod.Core.HuntSnapshot state, int actor, HuntMod.Core.HuntWeapon weapon, out Item item) {
            item = null;
            Character ch = NativeFlowAdapter.Find(actor);
            // Returns before item is assigned, so callers get a null item for a missing, dead or
            // warping character.
            if (state == null || ch == null || ch.data == null || ch.data.dead || ch.warping || ch.player == null || ch.photonView == null) return new HuntMod.Core.NativeWeaponBinding();
            item = ch.data.currentItem;
            NativeEquipment.Bond bond;
            if (!equipment.Known(item, out bond) || bond.Actor != actor || bond.Weapon != weapon || item.holderCharacter != ch || item.photonView == null || item.photonView.ViewID <= 0 || item.photonView.OwnerActorNr != actor) return new HuntMod.Core.NativeWeaponBinding();
            bool slotProved = false;
            // Each matching planned slot overwrites slotProved, so the result reflects the last
            // entry that matches both weapon and guid. Valid is true only when that slot check
            // holds.
            foreach (HuntMod.Core.BoundWeaponSlot planned in HuntMod.Core.WeaponLoadout.Plan(state, actor))
                if (planned.Weapon == weapon && planned.Identity == item.data.guid) {
                    ItemSlot slot = ch.player.GetItemSlot(planned.Slot);
                    slotProved = slot != null && !slot.IsEmpty() && slot.prefab != null && slot.prefab.itemID == item.itemID && slot.data != null && slot.data.guid == planned.Identity;
                }
            return new HuntMod.Core.NativeWeaponBinding {
                Valid = slotProved,
                Identity = item.data.guid,
                ViewId = item.photonView.ViewID,
                Weapon = weapon,
                CastSeconds = weapon == HuntMod.Core.HuntWeapon.Knife ? item.totalSecondaryUsingTime : item.usingTimePrimary
            };
        }
        /// <summary>
        /// Master-only. The binding is passed even when invalid, so the ledger decides acceptance.
        /// Only accepted begin or cancel signals are logged.
        /// </summary>
        internal bool ObserveCast(int actor, HuntMod.Core.HuntCastSignal signal, HuntMod.Core.HuntSnapshot state, double now) {
            if (signal == null || !Photon.Pun.PhotonNetwork.IsMasterClient) return false;
            Item item; HuntMod.Core.NativeWeaponBinding binding = Binding(state, actor, signal.Weapon, out item);
            bool ok = casts.Observe(actor, signal, state, binding, now);
            if (ok && HuntApi.Plugin != null) HuntApi.Plugin.Note("[hunt-combat] " + (signal.Cancel ? "cancel" : "begin") + " actor=" + actor + " cast=" + signal.CastId + " weapon=" + signal.Weapon);
            return ok;
        }
        /// <summary>
        /// Runs one knife or dart command with the context set, so the Validate methods can tell
        /// which actor, command and snapshot are being judged. Context is a single slot, so a
        /// nested call throws instead of overwriting it.
        /// </summary>
        internal HuntMod.Core.CommandResult Execute(int actor, HuntMod.Core.HuntCommand command, HuntMod.Core.HuntSnapshot state, System.Func<HuntMod.Core.CommandResult> execute) {
            if (context != null) throw new System.InvalidOperationException("Reentrant hunt combat command");
            // Clearing emission here keeps a dart result from an earlier command from being sent
            // with this one.
            context = command; contextActor = actor; contextState = state; emission = null;
            try {
                HuntMod.Core.CommandResult result = execute();
                if (result.Accepted && emission != null) {
                    // The impact goes to every client with the target view (-1 on a miss), origin
                    // and end point computed on the master.
                    emission.Action.photonView.RPC("RPC_DartImpact", Photon.Pun.RpcTarget.All, emission.TargetView, emission.Origin, emission.End);
                    HuntApi.Plugin.Note("[hunt-combat] shot actor=" + actor + " cast=" + command.CastId + " targetView=" + emission.TargetView);
                } else if (result.Accepted && command != null && command.Kind == HuntMod.Core.CommandKind.KnifeHit) {
                    HuntApi.Plugin.Note("[hunt-combat] knife actor=" + actor + " cast=" + command.CastId + " target=" + command.TargetActor);
                }
                return result;
            } finally {
                // A knife or dart cast is retired whether the command was accepted, rejected or
                // threw, so one cast id cannot back a second command.
                if (command != null && (command.Kind == HuntMod.Core.CommandKind.KnifeHit || command.Kind == HuntMod.Core.CommandKind.DartShot)) casts.Retire(actor, command.CastId);
                context = null; contextActor = 0; contextState = null; emission = null;
            }
        }
        /// <summary>
        /// Rejects commands from another session, authority term, run, round or stage than the
        /// snapshot, then maps KnifeHit to the knife and DartShot to the dart and asks the ledger
        /// when that cast may finish.
        /// </summary>
        internal bool FinishTime(int actor, HuntMod.Core.HuntCommand command, HuntMod.Core.HuntSnapshot state, out double readyAt) {
            readyAt = 0;
            if (command == null || ((command.Kind != HuntMod.Core.CommandKind.KnifeHit && command.Kind != HuntMod.Core.CommandKind.DartShot) || command.Session != state.Session || command.AuthorityTerm != state.AuthorityTerm || command.Run != state.Run || command.Round != state.Round || command.Stage != state.Stage)) return false;
            return casts.FinishTime(actor, command.CastId, command.Kind == HuntMod.Core.CommandKind.KnifeHit ? HuntMod.Core.HuntWeapon.Knife : HuntMod.Core.HuntWeapon.Dart, state, out readyAt);
        }
        /// <summary>
        /// Shared gate for every Validate method. It only passes on the master, inside Execute, for
        /// the context's own actor and a positive cast id. It rebuilds the binding against the
        /// command's snapshot and has the ledger finish the cast at the current Photon time.
        /// </summary>
        private bool Proof(int actor, HuntMod.Core.HuntWeapon weapon, out Item item) {
            item = null;
            if (!Photon.Pun.PhotonNetwork.IsMasterClient || context == null || contextActor != actor || context.CastId <= 0) return false;
            HuntMod.Core.NativeWeaponBinding binding = Binding(contextState, actor, weapon, out item);
            return casts.TryFinish(actor, context.CastId, weapon, contextState, binding, Photon.Pun.PhotonNetwork.Time);
        }
        /// <summary>
        /// The reason starts as the binding failure and is narrowed as later checks fail. The
        /// claimed target must be alive, not warping, and be exactly the character the knife ray
        /// selects now.
        /// </summary>
        internal bool ValidateAttack(int actor, int target, HuntMod.Core.HuntWeapon weapon, out string reason) {
            reason = "native-cast-or-binding";
            Item item;
            if (weapon != HuntMod.Core.HuntWeapon.Knife || context == null || context.Kind != HuntMod.Core.CommandKind.KnifeHit || !Proof(actor, weapon, out item)) return false;
            Character ch = NativeFlowAdapter.Find(actor), targetCharacter = NativeFlowAdapter.Find(target);
            if (ch == null || targetCharacter == null || targetCharacter.data == null || targetCharacter.data.dead || targetCharacter.warping) { reason = "native-target-unavailable"; return false; }
            if (NativeWeaponRays.KnifeTarget(ch, item) != targetCharacter) { reason = "native-knife-range-or-sight"; return false; }
            reason = ""; return true;
        }
        /// <summary>
        /// A swing that hits nobody, or hits a dead or warping character, still validates, with the
        /// target left at 0.
        /// </summary>
        internal bool ValidateKnifeSwing(int actor, out int target, out string reason) {
            target = 0; reason = "native-cast-or-binding";
            Item item;
            if (context == null || context.Kind != HuntMod.Core.CommandKind.KnifeHit || !Proof(actor, HuntMod.Core.HuntWeapon.Knife, out item)) return false;
            Character ch = NativeFlowAdapter.Find(actor);
            if (ch == null || ch.data == null || !Finite(ch.Head) || !Finite(ch.data.lookDirection)) { reason = "native-aim-unavailable"; return false; }
            Character hit = NativeWeaponRays.KnifeTarget(ch, item);
            if (hit != null && hit.photonView != null && hit.data != null && !hit.data.dead && !hit.warping) target = hit.photonView.OwnerActorNr;
            reason = ""; return true;
        }
        /// <summary>
        /// Recomputes the dart shot on the master and stores the result as emission for Execute to
        /// broadcast. The actual target is 0 on a miss.
        /// </summary>
        internal bool ValidateDartShot(int actor, out int actual, out string reason) {
            actual = 0; reason = "native-cast-or-binding";
            Item item;
            if (context == null || context.Kind != HuntMod.Core.CommandKind.DartShot || !Proof(actor, HuntMod.Core.HuntWeapon.Dart, out item)) return false;
            Character ch = NativeFlowAdapter.Find(actor);
            // Passing true also finds the dart action on inactive children.
            Action_RaycastDart dart = item.GetComponentInChildren<Action_RaycastDart>(true);
            // The muzzle must be within 2.5 units of the head, which ties the ray origin to where
            // the shooter actually is.
            if (dart == null || dart.spawnTransform == null || ch == null || !Finite(ch.Head) || !Finite(dart.spawnTransform.position) || UnityEngine.Vector3.Distance(ch.Head, dart.spawnTransform.position) > 2.5f) { reason = "native-dart-origin-unavailable"; return false; }
            UnityEngine.Vector3 direction = ch.data.lookDirection;
            // The look direction must have a squared length between 0.5 and 1.5 before it is
            // normalized. For example, (0, 0, 1.1) has a squared length of 1.21, so it passes and
            // becomes (0, 0, 1). A zero vector is rejected.
            if (!Finite(direction) || direction.sqrMagnitude < .5f || direction.sqrMagnitude > 1.5f) { reason = "native-aim-unavailable"; return false; }
            UnityEngine.Vector3 end;
            Character hit = NativeWeaponRays.DartTarget(ch, dart, direction.normalized, out end);
            if (hit != null && hit.photonView != null) actual = hit.photonView.OwnerActorNr;
            emission = new DartEmission { Action = dart, Origin = dart.spawnTransform.position, End = end, TargetView = hit != null && hit.photonView != null ? hit.photonView.ViewID : -1 };
            reason = ""; return true;
        }
        /// <summary>
        /// Client-side gate used by the CanUse patches. The item must be the one currently held,
        /// validly bound, allowed to start by the ledger at Photon time, and have no unacknowledged
        /// command of the same weapon.
        /// </summary>
        internal bool LocalCanUse(Item item, HuntMod.Core.HuntWeapon weapon) {
            Character local = Character.localCharacter;
            if (!Running || local == null || !local.IsLocal || local.photonView == null) return false;
            HuntMod.Core.HuntSnapshot state = HuntApi.Plugin.CurrentView;
            Item current; HuntMod.Core.NativeWeaponBinding binding = Binding(state, local.photonView.OwnerActorNr, weapon, out current);
            return current == item && binding.Valid && HuntMod.Core.WeaponCastLedger.CanStart(state, local.photonView.OwnerActorNr, weapon, Photon.Pun.PhotonNetwork.Time) && (weapon == HuntMod.Core.HuntWeapon.Dart ? pendingDartSequence == 0 : pendingKnifeSequence == 0);
        }
        internal void BeginLocal(Item item, HuntMod.Core.HuntWeapon weapon) {
            if (!LocalCanUse(item, weapon)) return;
            // Any open cast is cancelled first, so at most one local cast is open at a time.
            CancelLocal(); localItem = item; finishing = submitted = false;
            localCast = HuntApi.Plugin.BeginCast(weapon, item.photonView.ViewID, item.data.guid);
        }
        /// <summary>
        /// Called before the native finish runs. RequestDart and RequestKnife refuse to submit
        /// unless this flag is set.
        /// </summary>
        internal void MarkFinishing(Item item, HuntMod.Core.HuntWeapon weapon) { if (item == localItem && localCast != null && localCast.Weapon == weapon) finishing = true; }
        /// <summary>
        /// Submits at most once per cast. A missing target or target view sends actor 0. The submit
        /// time starts the five-second pending timeout.
        /// </summary>
        internal void RequestKnife(Item item, Character target) {
            if (!Running || !finishing || submitted || item != localItem || localCast == null || localCast.Weapon != HuntMod.Core.HuntWeapon.Knife) return;
            submitted = true; pendingKnifeAt = Photon.Pun.PhotonNetwork.Time;
            pendingKnifeSequence = HuntApi.Plugin.SubmitCombat(HuntMod.Core.CommandKind.KnifeHit, target == null || target.photonView == null ? 0 : target.photonView.OwnerActorNr, localCast.CastId);
        }
        /// <summary>
        /// The dart is sent with target 0 because the master works out what it hit.
        /// </summary>
        internal void RequestDart(Item item) {
            if (!Running || !finishing || submitted || item != localItem || localCast == null || localCast.Weapon != HuntMod.Core.HuntWeapon.Dart) return;
            submitted = true; pendingDartAt = Photon.Pun.PhotonNetwork.Time;
            pendingDartSequence = HuntApi.Plugin.SubmitCombat(HuntMod.Core.CommandKind.DartShot, 0, localCast.CastId);
        }
        /// <summary>
        /// Runs after the native finish. A knife that finished without a request still submits a
        /// targetless swing. Any cast that was not submitted is cancelled, and the local state is
        /// then reset.
        /// </summary>
        internal void EndLocal(Item item) {
            if (item != localItem) return;
            if (finishing && !submitted && localCast != null && localCast.Weapon == HuntMod.Core.HuntWeapon.Knife) RequestKnife(item, null);
            if (!submitted && localCast != null && HuntApi.Plugin != null) HuntApi.Plugin.CancelCast(localCast);
            localItem = null; localCast = null; finishing = submitted = false;
        }
        internal void CancelLocal(Item item) { if (item == localItem) CancelLocal(); }
        /// <summary>
        /// Notifies the plugin of the cancel and resets the cast state. Pending sequences are kept,
        /// so the weapon stays blocked until acknowledged.
        /// </summary>
        private void CancelLocal() {
            if (localCast != null && HuntApi.Plugin != null) HuntApi.Plugin.CancelCast(localCast);
            localItem = null; localCast = null; finishing = submitted = false;
        }
        /// <summary>
        /// Drops the local cast when the plugin stops running, the snapshot no longer covers the
        /// cast, or the item is gone. For example, a pending sequence 42 submitted at time 100
        /// clears once the player's LastCommandSequence reaches 42, or once the time passes 105. It
        /// also clears at once if the local player is missing from the snapshot.
        /// </summary>
        internal void Tick(HuntMod.Core.HuntSnapshot state) {
            if (localCast != null && (!Running || !localCast.InScope(state) || localItem == null)) CancelLocal();
            HuntMod.Core.HuntPlayer self = state == null || Photon.Pun.PhotonNetwork.LocalPlayer == null ? null : state.Find(Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber);
            if (pendingDartSequence > 0 && (self == null || self.LastCommandSequence >= pendingDartSequence || Photon.Pun.PhotonNetwork.Time - pendingDartAt > 5)) pendingDartSequence = 0;
            if (pendingKnifeSequence > 0 && (self == null || self.LastCommandSequence >= pendingKnifeSequence || Photon.Pun.PhotonNetwork.Time - pendingKnifeAt > 5)) pendingKnifeSequence = 0;
        }
        /// <summary>
        /// Resets only local state. Clear also empties the ledger and the master context.
        /// </summary>
        internal void RestoreLocal() { localItem = null; localCast = null; finishing = submitted = false; pendingDartSequence = pendingKnifeSequence = 0; }
        internal void Clear() { RestoreLocal(); casts.Clear(); context = null; contextState = null; emission = null; }
        /// <summary>
        /// Shared empty array that the dart impact prefix puts in place of the native afflictions.
        /// </summary>
        internal static readonly Peak.Afflictions.Affliction[] NoAfflictions = new Peak.Afflictions.Affliction[0];
        private sealed class DartEmission {
            internal Action_RaycastDart Action;
            internal UnityEngine.Vector3 Origin;
            internal UnityEngine.Vector3 End;
            /// <summary>
            /// -1 tells the impact RPC that the dart hit no character.
            /// </summary>
            internal int TargetView = -1;
        }
    }
    internal static class NativeWeaponRays {
        /// <summary>
        /// Character colliders count only when they belong to another character that is not a bot.
        /// Any other collider is decided by its IsInteractible for the attacker.
        /// </summary>
        private static bool Queryable(IInteractible interactible, UnityEngine.Collider collider, Character attacker) {
            CharacterInteractible body = collider.GetComponentInParent<CharacterInteractible>();
            if (body != null) return body.character != null && body.character != attacker && !body.character.isBot;
            return interactible != null && interactible.IsInteractible(attacker);
        }
        /// <summary>
        /// A null collider is treated as the attacker's own, so the loops skip it.
        /// </summary>
        private static bool Own(UnityEngine.Collider collider, Character ch, Item item) { return collider == null || collider.GetComponentInParent<Character>() == ch || collider.GetComponentInParent<Item>() == item; }
        /// <summary>
        /// Works in two phases within the interaction distance. First, the nearest non-own ray hit
        /// acts as a blocker; if that blocker is a queryable interactible, its character is
        /// returned, or null when it is not a character. Otherwise a sphere of radius area is cast
        /// up to the blocker, and the candidate with the smallest angle from the look direction and
        /// a clear terrain line wins.
        /// </summary>
        internal static Character KnifeTarget(Character ch, Item item) {
            Interaction interaction = Interaction.instance;
            if (interaction == null || interaction.distance <= 0 || interaction.area <= 0) return null;
            UnityEngine.Vector3 origin = ch.Head, direction = ch.data.lookDirection;
            if (!new HuntMod.Core.HuntPosition(origin.x, origin.y, origin.z).IsFinite || !new HuntMod.Core.HuntPosition(direction.x, direction.y, direction.z).IsFinite || direction.sqrMagnitude < .5f || direction.sqrMagnitude > 1.5f) return null;
            direction = direction.normalized;
            int mask = HelperFunctions.GetMask(HelperFunctions.LayerType.AllPhysical);
            float max = interaction.distance;
            UnityEngine.RaycastHit blocker = new UnityEngine.RaycastHit(); bool blocked = false;
            foreach (UnityEngine.RaycastHit hit in UnityEngine.Physics.RaycastAll(origin, direction, max, mask, UnityEngine.QueryTriggerInteraction.Collide)) {
                // RaycastAll returns hits in no set order, so max shrinks with each closer hit,
                // leaving only the nearest as the blocker.
                if (Own(hit.collider, ch, item) || hit.distance > max) continue;
                blocker = hit; max = hit.distance; blocked = true;
            }
            if (blocked) {
                IInteractible direct = blocker.collider.GetComponentInParent<IInteractible>();
                if (direct != null && Queryable(direct, blocker.collider, ch)) {
                    CharacterInteractible body = blocker.collider.GetComponentInParent<CharacterInteractible>();
                    return body == null ? null : body.character;
                }
            }
            IInteractible selected = null; Character selectedCharacter = null;
            float selectedAngle = float.MaxValue;
            // The sweep starts half a radius ahead and stops at max, so nothing behind the blocker
            // can be chosen.
            foreach (UnityEngine.RaycastHit hit in UnityEngine.Physics.SphereCastAll(origin + direction * interaction.area * .5f, interaction.area, direction, max, mask, UnityEngine.QueryTriggerInteraction.Collide)) {
                if (Own(hit.collider, ch, item)) continue;
                IInteractible candidate = hit.collider.GetComponentInParent<IInteractible>();
                if (candidate == null || !Queryable(candidate, hit.collider, ch)) continue;
                float angle = UnityEngine.Vector3.Angle(hit.point - origin, direction);
                if (angle >= selectedAngle) continue;
                UnityEngine.RaycastHit line;
                // A terrain hit on the line to the point disqualifies the candidate unless that
                // hit belongs to the candidate itself.
                if (UnityEngine.Physics.Linecast(origin, hit.point, out line, HelperFunctions.terrainMapMask, UnityEngine.QueryTriggerInteraction.Collide) && line.collider.GetComponentInParent<IInteractible>() != candidate) continue;
                selected = candidate; selectedAngle = angle;
                CharacterInteractible body = hit.collider.GetComponentInParent<CharacterInteractible>();
                selectedCharacter = body == null ? null : body.character;
            }
            // When the best candidate is a non-character interactible, the result is null rather
            // than some farther character.
            return selected == null ? null : selectedCharacter;
        }
        /// <summary>
        /// Range starts at HuntRules.DartDistance and is cut to the first terrain hit. For example,
        /// a wall at 12 units limits both the end point and the character sweep to 12. The nearest
        /// other character with no terrain between muzzle and hit point wins, and end moves to that
        /// hit point.
        /// </summary>
        internal static Character DartTarget(Character ch, Action_RaycastDart dart, UnityEngine.Vector3 direction, out UnityEngine.Vector3 end) {
            UnityEngine.Vector3 origin = dart.spawnTransform.position;
            float distance = HuntMod.Core.HuntRules.DartDistance;
            UnityEngine.RaycastHit terrain;
            if (UnityEngine.Physics.Raycast(origin, direction, out terrain, distance, HelperFunctions.terrainMapMask, UnityEngine.QueryTriggerInteraction.Ignore)) distance = terrain.distance;
            end = origin + direction * distance;
            Character target = null;
            float best = distance;
            foreach (UnityEngine.RaycastHit hit in UnityEngine.Physics.SphereCastAll(origin, dart.dartCollisionSize, direction, distance, UnityEngine.LayerMask.GetMask("Character"), UnityEngine.QueryTriggerInteraction.Ignore)) {
                // best starts at the terrain-limited range and shrinks to each accepted hit, so
                // only closer characters replace the current one.
                if (hit.collider == null || hit.distance > best) continue;
                Character candidate = hit.collider.GetComponentInParent<Character>();
                if (candidate == null || candidate == ch || UnityEngine.Physics.Linecast(origin, hit.point, HelperFunctions.terrainMapMask, UnityEngine.QueryTriggerInteraction.Ignore)) continue;
                best = hit.distance; target = candidate; end = hit.point;
            }
            return target;
        }
    }
    internal static class NativeCombatHooks {
        /// <summary>
        /// Null when no adapter is active, and every patch checks for that before calling in.
        /// </summary>
        internal static NativeCombat Combat { get { return NativeFlowAdapter.Active == null ? null : NativeFlowAdapter.Active.Combat; } }
        /// <summary>
        /// True only when the equipment knows the item and its bond names the given weapon.
        /// </summary>
        internal static bool Is(Item item, HuntMod.Core.HuntWeapon weapon) {
            NativeEquipment.Bond bond;
            return NativeWeaponGuards.Equipment != null && NativeWeaponGuards.Equipment.Known(item, out bond) && bond.Weapon == weapon;
        }
    }
    /// <summary>
    /// For bound items, primary use is allowed only when the item is the bound dart and LocalCanUse
    /// agrees. Unbound items keep the native result.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Item), "CanUsePrimary")]
    internal static class HuntBoundPrimaryUse {
        private static void Postfix(Item __instance, ref bool __result) { if (NativeWeaponGuards.Bound(__instance)) __result = __result && NativeCombatHooks.Is(__instance, HuntMod.Core.HuntWeapon.Dart) && NativeCombatHooks.Combat != null && NativeCombatHooks.Combat.LocalCanUse(__instance, HuntMod.Core.HuntWeapon.Dart); }
    }
    /// <summary>
    /// Same rule for secondary use, limited to the bound knife.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Item), "CanUseSecondary")]
    internal static class HuntBoundSecondaryUse {
        private static void Postfix(Item __instance, ref bool __result) { if (NativeWeaponGuards.Bound(__instance)) __result = __result && NativeCombatHooks.Is(__instance, HuntMod.Core.HuntWeapon.Knife) && NativeCombatHooks.Combat != null && NativeCombatHooks.Combat.LocalCanUse(__instance, HuntMod.Core.HuntWeapon.Knife); }
    }
    [HarmonyLib.HarmonyPatch(typeof(Item), "StartUsePrimary")]
    internal static class HuntDartStart {
        /// <summary>
        /// The prefix records the flag before the native start, so the postfix opens a cast only
        /// when the flag goes from false to true.
        /// </summary>
        private static void Prefix(Item __instance, out bool __state) { __state = __instance.isUsingPrimary; }
        private static void Postfix(Item __instance, bool __state) { if (!__state && __instance.isUsingPrimary && NativeCombatHooks.Is(__instance, HuntMod.Core.HuntWeapon.Dart) && NativeCombatHooks.Combat != null) NativeCombatHooks.Combat.BeginLocal(__instance, HuntMod.Core.HuntWeapon.Dart); }
    }
    [HarmonyLib.HarmonyPatch(typeof(Item), "StartUseSecondary")]
    internal static class HuntKnifeStart {
        private static void Prefix(Item __instance, out bool __state) { __state = __instance.isUsingSecondary; }
        private static void Postfix(Item __instance, bool __state) { if (!__state && __instance.isUsingSecondary && NativeCombatHooks.Is(__instance, HuntMod.Core.HuntWeapon.Knife) && NativeCombatHooks.Combat != null) NativeCombatHooks.Combat.BeginLocal(__instance, HuntMod.Core.HuntWeapon.Knife); }
    }
    /// <summary>
    /// The prefix marks finishing before the native finish, which can fire the dart. The postfix
    /// then closes or cancels the cast.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Item), "FinishCastPrimary")]
    internal static class HuntDartFinish {
        private static void Prefix(Item __instance) { if (NativeCombatHooks.Combat != null) NativeCombatHooks.Combat.MarkFinishing(__instance, HuntMod.Core.HuntWeapon.Dart); }
        private static void Postfix(Item __instance) { if (NativeCombatHooks.Combat != null) NativeCombatHooks.Combat.EndLocal(__instance); }
    }
    [HarmonyLib.HarmonyPatch(typeof(Item), "FinishCastSecondary")]
    internal static class HuntKnifeFinish {
        private static void Prefix(Item __instance) { if (NativeCombatHooks.Combat != null) NativeCombatHooks.Combat.MarkFinishing(__instance, HuntMod.Core.HuntWeapon.Knife); }
        private static void Postfix(Item __instance) { if (NativeCombatHooks.Combat != null) NativeCombatHooks.Combat.EndLocal(__instance); }
    }
    /// <summary>
    /// A native cancel of either use drops the local cast only when it matches the tracked item.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Item), "CancelUsePrimary")]
    internal static class HuntDartCancel { private static void Postfix(Item __instance) { if (NativeCombatHooks.Combat != null) NativeCombatHooks.Combat.CancelLocal(__instance); } }
    [HarmonyLib.HarmonyPatch(typeof(Item), "CancelUseSecondary")]
    internal static class HuntKnifeCancel { private static void Postfix(Item __instance) { if (NativeCombatHooks.Combat != null) NativeCombatHooks.Combat.CancelLocal(__instance); } }
    [HarmonyLib.HarmonyPatch(typeof(Action_RaycastDart), "FireDart")]
    internal static class HuntBoundDartRequest {
        /// <summary>
        /// For a bound dart, native firing is skipped and only a request is submitted, leaving the
        /// hit to the master's broadcast. Other darts fire natively.
        /// </summary>
        private static bool Prefix(Action_RaycastDart __instance) {
            Item item = __instance.GetComponentInParent<Item>();
            if (!NativeCombatHooks.Is(item, HuntMod.Core.HuntWeapon.Dart)) return true;
            if (NativeCombatHooks.Combat != null) NativeCombatHooks.Combat.RequestDart(item);
            return false;
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(Action_RaycastDart), "RPC_DartImpact")]
    internal static class HuntBoundDartImpact {
        /// <summary>
        /// For bound darts, the impact applies no native afflictions. The shot sound is played here
        /// at the dart's position.
        /// </summary>
        private static void Prefix(Action_RaycastDart __instance) {
            if (!NativeCombatHooks.Is(__instance.GetComponentInParent<Item>(), HuntMod.Core.HuntWeapon.Dart)) return;
            __instance.afflictionsOnHit = NativeCombat.NoAfflictions;
            if (__instance.shotSFX != null) __instance.shotSFX.Play(__instance.transform.position);
        }
    }
}
