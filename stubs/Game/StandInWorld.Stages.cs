// Stand-in only (no counterpart in the host game): the world actions of camps and stages, the
// summit, the flare finale and the end cutscene — each through the game method the plugin patches.
using UnityEngine;
using Zorro.Core;

public static partial class StandInWorld
{
    /// <summary>A player lights the campfire of that segment (advance: whether it moves the map on): every client runs Light_Rpc.</summary>
    public static void LightCampfire(int segment, bool advance) { MapHandler.GetCampfireRoot(segment).GetComponent<Campfire>().Light_Rpc(advance); }

    /// <summary>The map moves on to that segment.</summary>
    public static void GoToSegment(int segment) { Singleton<MapHandler>.Instance.GoToSegment((Segment)segment); }
}
