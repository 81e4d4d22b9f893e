// Stand-in only (no counterpart in the host game): clears the static state of the game, Zorro
// and PEAKLib stand-ins so each test starts fresh. The Photon/Unity stand-ins reset their own.
using PEAKLib.Core;
using Zorro.Core;

public static class GameStandIn
{
    public static void Reset()
    {
        Character.localCharacter = null;
        Character.observedCharacter = null;
        Character.AllCharacters.Clear();
        Item.ALL_ITEMS.Clear();
        ItemDatabase.Clear();
        ItemInstanceDataHandler.Clear();
        GUIManager.instance = null;
        GUIManager.InPauseMenu = false;
        Interaction.instance = null;
        MainCamera.instance = null;
        RunManager.Instance = null;
        RunSettings.isMiniRun = false;
        Singleton<MapHandler>.ClearInstance();
        Singleton<PeakHandler>.ClearInstance();
        Singleton<MountainProgressHandler>.ClearInstance();
        GlobalEvents.Clear();
        ModDefinition.ClearAll();
    }
}
