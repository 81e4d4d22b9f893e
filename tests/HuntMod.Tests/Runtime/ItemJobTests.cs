/*
 * Exercises the mod items and evolution rewards in a running match: thrown balls, pills, the
 * brittle piton, loot and luggage spawns, evolution boxes and cards, the cannon, regression, HUD
 * visibility and private sound cues. Items come from the F8 menu through Spawn or from boxes made
 * with StandInWorld.AddBox and opened with Open. Results are read from afflictions,
 * PhotonStandIn.Spawned and SentRpcs, World.Player and World.Screen. SpawnedSince and Cues turn
 * spawns and played clips into short name arrays so whole ordered sequences compare in one
 * assertion.
 */
using System.Linq;
using HuntMod.Core;
using HuntMod.Runtime;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace HuntMod.Tests.Runtime;

public class ItemJobTests
{
    /// <summary>
    /// Reads one affliction value from an actor's body.
    /// </summary>
    static float Status(int actor, CharacterAfflictions.STATUSTYPE type) => StandInWorld.Body(actor).refs.afflictions.GetCurrentStatus(type);
    /// <summary>The host spawns a mod item from the F8 menu (button name), 1.4 m in front of them.</summary>
    static void Spawn(World w, string button) { w.Press(KeyCode.F8); w.Run(0.5f); w.Click(button); w.Run(0.2f); }

    [Fact]
    public void Balls_hit_the_host_once_each_poison_ice_soil_and_not_while_protected()
    {
        using World w = World.Roles(1, true);
        // During the host's protection delay the poison ball adds nothing. Play(31) ends the
        // delay.
        Spawn(w, "SpawnPoisonBall"); StandInWorld.ThrowAt("PoisonBall", 2, 1, 20); w.Run(0.5f);
        Assert.Equal(0f, Status(1, CharacterAfflictions.STATUSTYPE.Poison));
        w.Play(31);
        Spawn(w, "SpawnPoisonBall");
        StandInWorld.Hold(1, "PoisonBall"); w.Run(0.3f);
        // Holding a ball shows the trajectory object.
        Assert.True(GameObject.Find("HuntMod_BallTrajectory")?.activeInHierarchy);
        // Two throws of one spawned ball give only 0.25 poison, so each ball hits once.
        StandInWorld.ThrowAt("PoisonBall", 2, 1, 20); StandInWorld.ThrowAt("PoisonBall", 2, 1, 20); w.Run(0.5f);
        Assert.Equal(0.25f, Status(1, CharacterAfflictions.STATUSTYPE.Poison), 3);
        Spawn(w, "SpawnIceBall"); StandInWorld.ThrowAt("IceBall", 2, 1, 20); w.Run(0.5f);
        // The ice ball gives 0.5 cold, and the soil ball sets SoilUntil 9 to 10 s ahead.
        Assert.Equal(0.5f, Status(1, CharacterAfflictions.STATUSTYPE.Cold), 3);
        Spawn(w, "SpawnSoilBall"); StandInWorld.ThrowAt("SoilBall", 2, 1, 20); w.Run(0.5f);
        Assert.InRange(World.Player(1).SoilUntil - PhotonNetwork.Time, 9, 10);
        Assert.Empty(StandInFrames.Errors);
    }

    [Fact]
    public void Pills_eaten_or_fed_lower_petrify_or_statuses_once()
    {
        using World w = World.Roles(1, true, true);
        Character host = StandInWorld.Body(1); CharacterAfflictions a = host.refs.afflictions;
        host.data.SetPetrify(45); w.Play(2);
        Spawn(w, "SpawnStonePill"); Item stone = StandInWorld.FindItem("StonePill");
        StandInWorld.Use(1, "StonePill", false); w.Play(1.5f);
        // Petrify 45 minus one stone pill gives 25, a drop of 20.
        Assert.Equal(25, host.data.petrifyAmount);
        // Consuming the same pill again leaves 25, so a pill works only once.
        stone.Consume(host.photonView.ViewID); w.Run(0.2f);
        Assert.Equal(25, host.data.petrifyAmount);
        // A new pill fed by peer 2 takes 25 down to 5.
        Spawn(w, "SpawnStonePill"); StandInWorld.PeerFeed(2, "StonePill", 1); w.Run(0.2f);
        Assert.Equal(5, host.data.petrifyAmount);
        float[] before = { 0.5f, 0.4f, 0.4f, 0.2f, 0.5f, 0.4f };
        var types = new[] { CharacterAfflictions.STATUSTYPE.Injury, CharacterAfflictions.STATUSTYPE.Hunger, CharacterAfflictions.STATUSTYPE.Poison, CharacterAfflictions.STATUSTYPE.Spores, CharacterAfflictions.STATUSTYPE.Cold, CharacterAfflictions.STATUSTYPE.Hot };
        for (int i = 0; i < 6; i++) a.SetStatus(types[i], before[i], false);
        Spawn(w, "SpawnRecoveryPill"); StandInWorld.Use(1, "RecoveryPill", false); w.Run(1.5f);
        // Values are rounded to 3 places. Injury goes 0.5 to 0.2, Hunger 0.4 to 0.1, Poison and
        // Hot 0.4 to 0.05, Cold 0.5 to 0.15, and Spores 0.2 to 0, stopping at zero.
        Assert.Equal(new[] { 0.2f, 0.1f, 0.05f, 0f, 0.15f, 0.05f }, types.Select(t => (float)System.Math.Round(a.GetCurrentStatus(t), 3)));
        // The recovery pill also grants 0.3 extra stamina.
        Assert.Equal(0.3f, host.data.extraStamina, 3);
        Assert.Empty(StandInFrames.Errors);
    }

    [Fact]
    public void Brittle_piton_holds_six_seconds_of_hanging_cracks_then_drops_the_climber_and_never_breaks_with_the_mode_off()
    {
        using World w = World.Roles(1, true, true);
        Spawn(w, "SpawnBrittlePiton"); StandInWorld.PlaceSpike(1, "BrittlePiton"); w.Run(0.2f);
        // Last() takes the newest piton and its handle, the ones just placed.
        ShittyPiton piton = Object.FindObjectsOfType<ShittyPiton>().Last(); ClimbHandle handle = piton.GetComponentInChildren<ClimbHandle>();
        GameObject crack = piton.transform.Find("Crack").gameObject;
        // Counting both holds: 3 s of hanging, a release and 5 s off, then 1.4 s more (4.4 s in
        // total) shows no crack.
        StandInWorld.Hang(2); w.Run(3); StandInWorld.LetGo(); w.Run(5);
        Assert.False(crack.activeSelf);
        StandInWorld.Hang(2); w.Run(1.4f);
        Assert.False(crack.activeSelf);
        // At 4.7 s the crack shows and the climber still hangs. At 6.3 s the handle is broken and
        // the hanger dropped, which fits the six seconds in the test name.
        w.Run(0.3f);
        Assert.True(crack.activeSelf); Assert.Same(StandInWorld.Body(2), handle.hanger);
        w.Run(1.6f);
        Assert.True(handle.broken); Assert.Null(handle.hanger);
        Spawn(w, "SpawnBrittlePiton"); StandInWorld.PlaceSpike(1, "BrittlePiton"); w.Run(0.2f);
        // With the mode off, 10 s of hanging on a fresh piton leaves it unbroken and still holding
        // the climber.
        Assert.True(HuntApi.SetEnabled(false)); StandInWorld.Hang(2); w.Run(10);
        handle = Object.FindObjectsOfType<ClimbHandle>().Last(); Assert.False(handle.broken); Assert.Same(StandInWorld.Body(2), handle.hanger);
        Assert.Empty(StandInFrames.Errors);
    }

    /// <summary>
    /// Lists prefab names spawned after index from, with Spawner.ItemFolder stripped, so names
    /// compare without the folder.
    /// </summary>
    static string[] SpawnedSince(int from) => PhotonStandIn.Spawned.Skip(from).Select(s => s.prefabName.Replace(Spawner.ItemFolder, "")).ToArray();
    /// <summary>The host opens the box: the cast starts, runs its second and finishes; the host commits it.</summary>
    static void Open(World w, string box) { StandInWorld.StartOpen(1, box); w.Run(1.1f); StandInWorld.FinishOpen(1, box); w.Run(0.3f); }

    [Fact]
    public void Loot_spawners_drop_mod_items_and_luggage_gets_native_items_back()
    {
        using World w = World.Roles(1, true, true);
        StandInWorld.AddBox("Spawner1", false, true, 0, 1, 2, "Snowball,Berry_Green,ClimbingSpike,ScoutCannonItem,ScoutEffigy");
        StandInWorld.AddBox("Luggage1", false, false, 0, 1, 2, "HuntMod_PoisonBall,HuntMod_HuntingKnife,HuntMod_HunterBlowgun,HuntMod_ItalianCannon,Snowball");
        int from = PhotonStandIn.Spawned.Count;
        // The spawner's five native items become mod items in order. The first two are a random
        // ball and a random pill.
        StandInWorld.RunSpawner("Spawner1");
        string[] drops = SpawnedSince(from);
        Assert.Matches("HuntMod_(Poison|Soil|Ice)Ball", drops[0]); Assert.Matches("HuntMod_(Recovery|Stone)Pill", drops[1]);
        Assert.Equal(new[] { "HuntMod_BrittlePiton", "HuntMod_ItalianCannon", "HuntMod_ScoutStatue" }, drops.Skip(2));
        from = PhotonStandIn.Spawned.Count; Open(w, "Luggage1");
        // Luggage maps the other way: mod items spawn as native items, for example the knife as
        // RitualDagger.
        Assert.Equal(new[] { "Snowball", "RitualDagger", "Blowgun", "ScoutCannonItem", "Snowball" }, SpawnedSince(from));
        Assert.Empty(StandInFrames.Errors);
    }

    [Fact]
    public void Evolution_boxes_open_through_the_host_and_ancient_chests_and_statues_grant_offers_without_items()
    {
        using World w = World.Roles(1, true, true);
        StandInWorld.AddBox("LuggageAncient1", false, false, 0, 1, 2, "Snowball");
        StandInWorld.AddBox("Statue1", true, false, 1, 1, 2, "Snowball");
        // The cast is cancelled before FinishOpen, so the later finish does not open the box.
        StandInWorld.StartOpen(1, "LuggageAncient1"); w.Run(0.5f); StandInWorld.CancelOpen(1, "LuggageAncient1"); StandInWorld.FinishOpen(1, "LuggageAncient1"); w.Run(1);
        Assert.False(GameObject.Find("LuggageAncient1").GetComponent<Luggage>().IsOpen);
        int from = PhotonStandIn.Spawned.Count;
        Open(w, "LuggageAncient1");
        Assert.True(GameObject.Find("LuggageAncient1").GetComponent<Luggage>().IsOpen);
        // A full open goes through the host as OpenLuggageRPC and grants an AncientChest offer.
        Assert.Contains(PhotonStandIn.SentRpcs, r => r.Method == "OpenLuggageRPC");
        Assert.Equal(new[] { EvolutionSource.AncientChest }, World.Player(1).EvolutionOffers.Select(o => o.Source));
        Open(w, "Statue1"); Open(w, "LuggageAncient1");
        // The statue adds a ScoutStatue offer, and reopening the open chest adds nothing. No items
        // spawn from either.
        Assert.Equal(new[] { EvolutionSource.AncientChest, EvolutionSource.ScoutStatue }, World.Player(1).EvolutionOffers.Select(o => o.Source));
        Assert.Empty(SpawnedSince(from));
    }

    [Fact]
    public void Evolution_grants_every_5th_survivor_box_every_10th_team_box_to_hunters_first_survivor_at_camp_and_80_petrify_dealt()
    {
        using World w = World.Roles(1, false, true, 2);
        // Ten boxes, each with a 1.5 s cast, give survivor 1 a FiveBoxes offer at 5 and at 10, and
        // give hunter 2 one TenTeamBoxes offer.
        for (int i = 1; i <= 10; i++) { StandInWorld.AddBox("Luggage" + i, false, false, 0, 1, 2, "Snowball"); StandInWorld.StartOpen(1, "Luggage" + i); w.Play(1.5f); StandInWorld.FinishOpen(1, "Luggage" + i); w.Play(0.5f); }
        Assert.Equal(new[] { EvolutionSource.FiveBoxes, EvolutionSource.FiveBoxes }, World.Player(1).EvolutionOffers.Select(o => o.Source));
        Assert.Equal(new[] { EvolutionSource.TenTeamBoxes }, World.Player(2).EvolutionOffers.Select(o => o.Source));
        StandInWorld.Equip(2, 0); StandInWorld.Face(2, -1, 0, 0); w.Run(0.1f);
        // Two knife hits of 40, 10 s apart, reach 80 petrify dealt and grant EightyStone.
        for (int i = 0; i < 2; i++) { StandInWorld.PeerCast(2, false); w.Play(1); StandInWorld.PeerHit(2, false, 1); w.Play(10); }
        Assert.Equal(EvolutionSource.EightyStone, World.Player(2).EvolutionOffers.Last().Source);
        StandInWorld.MoveCharacter(1, 0, 100, 42); StandInWorld.MoveCharacter(2, 0, 100, 43); w.Play(1);
        Assert.Equal(EvolutionSource.FirstCamp, World.Player(1).EvolutionOffers.Last().Source);
        // Both bodies reach the camp spot, but only the survivor gains FirstCamp; the hunter's
        // count stays 2.
        Assert.Equal(2, World.Player(2).EvolutionOffers.Count);
    }

    /// <summary>
    /// Cards are the clickable behaviours whose object name starts with "Card".
    /// </summary>
    static MonoBehaviour[] Cards() => Object.FindObjectsOfType<MonoBehaviour>().Where(c => c is UnityEngine.EventSystems.IPointerClickHandler && c.name.StartsWith("Card")).ToArray();

    [Fact]
    public void Evolution_cards_remind_open_on_L_defer_on_Esc_and_a_click_picks_through_the_host()
    {
        using World w = World.Roles(1, true, true);
        StandInWorld.AddBox("LuggageAncient1", false, false, 0, 1, 2, "Snowball"); StandInWorld.AddBox("Statue1", true, false, 1, 1, 2, "Snowball");
        Open(w, "LuggageAncient1"); Open(w, "Statue1");
        // Two pending offers show the reminder.
        Assert.Contains("进化待选2·按L打开", World.Screen);
        w.Press(KeyCode.L); w.Run(0.1f);
        Assert.Contains("猎人进化 · 三选一", World.Screen);
        Assert.Equal(3, Cards().Length);
        // Esc closes the three cards and keeps both offers, so the reminder stays.
        w.Press(KeyCode.Escape); w.Run(0.1f);
        Assert.Empty(Cards()); Assert.Contains("进化待选2·按L打开", World.Screen);
        // Left-clicking the second card picks through the host. The cards close and EvolutionCards
        // becomes 1.
        w.Press(KeyCode.L); w.Run(0.1f);
        ((UnityEngine.EventSystems.IPointerClickHandler)Cards()[1]).OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left }); w.Run(0.3f);
        Assert.Empty(Cards());
        Assert.Equal(1, World.Player(1).EvolutionCards);
        // Skip clears the remaining offer and the reminder.
        w.Press(KeyCode.L); w.Run(0.1f); w.Click("Skip"); w.Run(0.3f);
        Assert.Empty(World.Player(1).EvolutionOffers); Assert.DoesNotContain("进化待选", World.Screen);
        // A late EvolutionPick from peer 2 is answered with evolution-offer-expired.
        w.Command(2, CommandKind.EvolutionPick, false, 0, 12345);
        Assert.Contains("evolution-offer-expired", World.SentTo(2).Select(p => p.Message));
    }

    [Fact]
    public void Cannon_held_aims_in_third_person_and_a_hunter_lights_it_for_a_boom_that_knocks_back_only_a_non_hunter_lighting_does_nothing_nor_the_native_muzzle_blast()
    {
        using World w = World.Roles(1, true, true);
        // The host faces +z, with a rock added ahead along +z.
        StandInWorld.Face(1, 0, 0, 1); StandInWorld.AddRock(0, 1, 9, 2);
        Spawn(w, "SpawnCannon"); StandInWorld.Hold(1, "ItalianCannon"); w.Play(0.5f);
        Assert.True(GameObject.Find("HuntMod_CannonMarker")?.activeInHierarchy);
        // Holding the cannon shows the marker and moves the camera to (0, 2.5, -3).
        Assert.Equal(new Vector3(0, 2.5f, -3), MainCamera.instance.transform.position);
        StandInWorld.PlaceCannon(1); w.Play(0.5f);
        Assert.False(GameObject.Find("HuntMod_CannonMarker")?.activeInHierarchy ?? false);
        ScoutCannon cannon = Object.FindObjectsOfType<ScoutCannon>().Last();
        // Lighting by peer 2, who is not a hunter, leaves the cannon unlit and sends no schedule
        // RPC.
        StandInWorld.PeerLightCannon(2); w.Run(0.2f);
        Assert.False(cannon.IsLit); Assert.DoesNotContain(PhotonStandIn.SentRpcs, r => r.Method == "HuntCannonSchedule");
        StandInWorld.LightCannon(); w.Run(0.2f);
        // The hunter's lighting sends HuntCannonSchedule to AllViaServer.
        Assert.True(cannon.IsLit); Assert.Contains(PhotonStandIn.SentRpcs, r => r.Method == "HuntCannonSchedule" && r.Target == RpcTarget.AllViaServer);
        Character host = StandInWorld.Body(1);
        // No force arrives in the first 3 s. The loop then polls in 0.05 s steps, up to 20 times,
        // until the knockback lands.
        w.Play(3); Assert.Equal(Vector3.zero, host.accumulatedForce);
        for (int i = 0; i < 20 && host.accumulatedForce == Vector3.zero; i++) w.Run(0.05f);
        // The knockback pushes along -z and sets 1 s of fall time.
        Assert.True(host.accumulatedForce.z < 0); Assert.Equal(1f, host.fallSeconds);
        AudioSource boom = GameObject.Find("HuntMod_CannonBoomAudio").GetComponent<AudioSource>();
        // The boom plays once, between z 7 and 8.5.
        Assert.Single(boom.Played); Assert.InRange(boom.transform.position.z, 7, 8.5f);
        StandInWorld.FireCannonMuzzle();
        // While the mode is on, the native muzzle blast launches no one and adds no injury. With
        // the mode off it adds 0.1 injury.
        Assert.Empty(cannon.launchedCharacters); Assert.Equal(0f, Status(1, CharacterAfflictions.STATUSTYPE.Injury));
        Assert.True(HuntApi.SetEnabled(false)); w.Run(0.5f); StandInWorld.FireCannonMuzzle();
        Assert.Equal(0.1f, Status(1, CharacterAfflictions.STATUSTYPE.Injury), 3);
        Assert.Empty(StandInFrames.Errors);
    }

    [Fact]
    public void Regression_used_by_a_survivor_brings_a_false_hunter_to_them_as_a_survivor_and_with_none_is_used_up()
    {
        using World w = World.Roles(2, false, true, 3);
        StandInWorld.MoveCharacter(2, 10, 1, 0);
        Spawn(w, "SpawnRegression"); StandInWorld.PeerUseRegression(2); w.Play(1);
        // With no false hunter present, the regression is used up and actor 2 stays a survivor.
        Assert.Null(StandInWorld.FindItem("ScoutStatue")); Assert.Equal(HuntRole.Survivor, World.Player(2).Role);
        StandInWorld.Die(1); w.Play(4);
        // Actor 1 dies and revives as a false hunter at (0, 3, 0).
        Assert.Equal(HuntRole.FalseHunter, World.Player(1).Role); Assert.Equal(new Vector3(0, 3, 0), StandInWorld.Body(1).Center);
        Spawn(w, "SpawnRegression"); StandInWorld.PeerUseRegression(2); w.Play(1);
        // A second regression moves actor 1 to (10, 3, 0), 2 m above actor 2, and makes actor 1 a
        // survivor.
        Assert.Equal(new Vector3(10, 3, 0), StandInWorld.Body(1).Center);
        Assert.Equal(HuntRole.Survivor, World.Player(1).Role);
        Assert.Empty(StandInFrames.Errors);
    }

    static void Hud(World w, bool shown)
    {
        w.Run(0.2f); string screen = World.Screen;
        // All four texts must be shown or hidden together. The failure message names the text and
        // the state that was actually found.
        foreach (string text in new[] { "【求生】", "联合\n狩猎", "被减速", "攀爬消耗增加" }) Assert.True(shown == screen.Contains(text), text + " shown: " + !shown);
    }

    [Fact]
    public void Hud_rings_warnings_and_role_tags_show_in_a_running_match_and_hide_in_pause_capture_result_and_cinematics()
    {
        using World w = World.Roles(1, true, true);
        StandInWorld.MoveCharacter(2, 0, 1, 5);
        // A soil-ball hit puts the warning texts on screen alongside the dart and knife labels.
        Spawn(w, "SpawnSoilBall"); StandInWorld.ThrowAt("SoilBall", 2, 1, 20); w.Play(0.5f);
        Hud(w, true); Assert.Contains("吹箭", World.Screen); Assert.Contains("猎刀", World.Screen);
        // Pause, the F8 menu, the end screen and a finished cutscene each hide the HUD. Every
        // state except the cutscene restores it when reversed.
        StandInWorld.SetPaused(true); Hud(w, false); StandInWorld.SetPaused(false); Hud(w, true);
        w.Press(KeyCode.F8); Hud(w, false); w.Press(KeyCode.F8); Hud(w, true);
        StandInWorld.SetEndScreen(true); Hud(w, false); StandInWorld.SetEndScreen(false); Hud(w, true);
        StandInWorld.EndCutscene(); Hud(w, false);
        Assert.Empty(StandInFrames.Errors);
    }

    /// <summary>
    /// Returns the names of clips played on the plugin's AudioSource without the "Hunt_" prefix, or
    /// an empty array when there is no AudioSource.
    /// </summary>
    static string[] Cues(World w) => w.Plugin.GetComponent<AudioSource>()?.Played.Select(c => c.name.Replace("Hunt_", "")).ToArray() ?? new string[0];

    [Fact]
    public void Private_cues_play_knife_dart_and_burst_for_the_victim_and_knife_for_the_hunter()
    {
        // The victim hears the knife cue at the hit, the burst cue by 7 s later and the dart cue
        // after the dart, in that order.
        using (World w = World.Roles(1, false, true, 2))
        {
            StandInWorld.Equip(2, 0); StandInWorld.Face(2, -1, 0, 0); w.Run(0.1f);
            StandInWorld.PeerCast(2, false); w.Play(1); StandInWorld.PeerHit(2, false, 1); w.Run(0.2f);
            Assert.Equal(new[] { "survivor_knife" }, Cues(w));
            w.Play(7); Assert.Equal(new[] { "survivor_knife", "survivor_burst" }, Cues(w));
            StandInWorld.Equip(2, 1); w.Run(0.1f); StandInWorld.PeerCast(2, true); w.Play(1.5f); StandInWorld.PeerHit(2, true, 1); w.Run(0.5f);
            Assert.Equal(new[] { "survivor_knife", "survivor_burst", "survivor_dart" }, Cues(w));
            Assert.Empty(StandInFrames.Errors);
        }
        // The hunter hears only its own knife cue.
        using (World w = World.Roles(1, true, true))
        {
            StandInWorld.Equip(1, 0); StandInWorld.Face(1, 1, 0, 0); w.Run(0.1f);
            Assert.True(StandInWorld.UseHeld(1, false)); w.Play(1);
            Assert.Equal(new[] { "hunter_knife" }, Cues(w));
        }
    }
}
