// Stands in for the host game's HUD (global namespace): GUIManager, StaminaBar, BoardingPass,
// EndgameCounter and EndScreen. Written from the callers in src/Runtime only; the components hold
// values and compute the window state plainly, nothing is drawn.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public static bool InPauseMenu;

    public StaminaBar bar;
    public BoardingPass boardingPass;
    public EndgameCounter endgame;
    public EndScreen endScreen;
    public Canvas hudCanvas;
    public CanvasGroup hudCanvasGroup;
    public TMP_Text interactPromptText;
    /// <summary>Whether the sugar-rush (infinite stamina) look is on.</summary>
    public bool sugarRushActive;

    public bool windowBlockingInput { get; private set; }
    public bool windowShowingCursor { get; private set; }

    private void Awake() { instance = this; }

    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    private void LateUpdate() { UpdateWindowStatus(); }

    /// <summary>An open boarding pass or end screen blocks input; those or the pause menu show the cursor.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWindowStatus()
    {
        bool window = (boardingPass != null && boardingPass.isOpen) || (endScreen != null && endScreen.isOpen);
        windowBlockingInput = window;
        windowShowingCursor = window || InPauseMenu;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartSugarRush() { sugarRushActive = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndSugarRush() { sugarRushActive = false; }
}

/// <summary>The stamina bar; its shield shows while the observed character is invincible.</summary>
public class StaminaBar : MonoBehaviour
{
    public GameObject shield;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Character ch = Character.observedCharacter;
        if (shield != null) shield.SetActive(ch != null && ch.data != null && ch.data.isInvincible);
    }
}

public class BoardingPass : MonoBehaviour
{
    public bool isOpen;
    public TMP_Text ascentDesc;
}

public class EndgameCounter : MonoBehaviour
{
    public TMP_Text counter;
}

public class EndScreen : MonoBehaviour
{
    public bool isOpen;
}
