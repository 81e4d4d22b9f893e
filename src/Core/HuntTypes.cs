using System;

namespace HuntMod.Core;

/// <summary>The match phases; Disabled is 0 so a default snapshot reads as off.</summary>
public enum HuntPhase { Disabled = 0, Lobby, AwaitingVote, Voting, HunterDelay, Active, Finished, Suspended }
/// <summary>None is "no team": no winner, a draw, a spectator or a player before the vote.</summary>
public enum HuntTeam { None = 0, Survivors, Hunters }
/// <summary>None is the role a player has before the vote.</summary>
public enum HuntRole { None = 0, Spectator, Survivor, Hunter, FalseHunter }
/// <summary>Hashed into the bond identity, so every peer must agree on the values; they mirror plan slots 0 and 1.</summary>
public enum HuntWeapon { Knife = 0, Dart = 1 }
public enum CommandKind { Vote, OpenVote, KnifeHit, DartShot, EvolutionBegin, EvolutionOpen, EvolutionCancel, EvolutionPick, EvolutionSkip }
public enum PacketKind { Hello, Command, State, Effects, Cast, Petrify, Flare, Prop, Special }
public enum HuntSoundKind { SurvivorKnife, HunterKnife, SurvivorDart, SurvivorBurst, PetrifyExplosion }
public enum EvolutionSource { AncientChest, ScoutStatue, FirstCamp, FiveBoxes, TenTeamBoxes, EightyStone }
public enum FlareSignalKind { Request, Permit, Rejected, Completed, Summit }
public enum PropSignalKind { BallImpact, PitonBreak }
public enum SpecialSignalKind { CannonRequest, CannonShot, RegressionRequest, RegressionWarp, RegressionAck }
/// <summary>Runtime indexes six-slot tables with these values: three balls, two pills, the piton.</summary>
public enum HuntPropKind { PoisonBall = 0, SoilBall = 1, IceBall = 2, RecoveryPill = 3, StonePill = 4, BrittlePiton = 5 }
public enum FlowTransition { None, ReturnToLobby, BeginExpedition, RestartExpedition, AdvanceStage }
public enum CampMapProgress { None, Waiting, Unexpected, Arrived }

/// <summary>What the game shows of the current segment's exit campfire; the default means unavailable.</summary>
public struct CampfireObservation { public bool Available, Current, Active, Lit; public int ViewId, AdvanceToSegment; public HuntPosition Position; }
/// <summary>The native item a cast is bound to; the default is invalid.</summary>
public struct NativeWeaponBinding { public bool Valid; public Guid Identity; public int ViewId; public HuntWeapon Weapon; public double CastSeconds; }
/// <summary>The native flare a finale signal names; the default is invalid. Active means already lit.</summary>
public struct NativeFlareBinding { public bool Valid, Active; public Guid Identity; public int ViewId, HolderActor, OwnerActor; }
/// <summary>Where the trace marker is drawn, in screen units; the default is hidden.</summary>
public struct TraceMarkerView { public bool Visible, Behind, Edge; public float X, Y, Angle; }

/// <summary>The host's view of the game world that combat commands are checked against.</summary>
public interface ICombatWorld
{
    bool ValidateAttack(int attacker, int target, HuntWeapon weapon, out string reason);
    bool ValidateDartShot(int attacker, int reportedTarget, out int actualTarget, out string reason);
    bool TryGetPosition(int actor, out HuntPosition position);
}
/// <summary>A world that picks the knife's target by its own ray.</summary>
public interface IKnifeCombatWorld { bool ValidateKnifeSwing(int attacker, out int target, out string reason); }
/// <summary>A world that knows when the game itself makes a player invincible.</summary>
public interface INativeCombatProtectionWorld { bool NativeInvincible(int actor); }
/// <summary>A world that samples positions for hunter traces.</summary>
public interface IHuntTraceWorld { bool TryGetTracePosition(int actor, out HuntPosition position); }
/// <summary>The native inventory slots a weapon loadout is applied to.</summary>
public interface IBoundWeaponSlots
{
    bool Matches(BoundWeaponSlot slot);
    bool IsEmpty(byte slot);
    bool TrySet(BoundWeaponSlot slot);
}
