// Stand-in for the game's own types that ShadowThrottle reads (global namespace): the HUD, the
// round with its camera and ship state, and the items. Each Instance is set in Awake, as the
// game's singletons do.
using System;
using UnityEngine;

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    /// <summary>Stand-in only: the last tip shown.</summary>
    public string tip;

    private void Awake() => Instance = this;

    public void DisplayTip(string headerText, string bodyText, bool isWarning, bool useSave, string prefsKey)
    {
        tip = headerText + ": " + bodyText;
        Console.WriteLine("[HUD tip] " + tip);
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public Camera activeCamera;
    public bool inShipPhase, shipHasLanded, shipIsLeaving;

    private void Awake() => Instance = this;
}

public class GrabbableObject : MonoBehaviour
{
    public bool isInShipRoom;
}

public class FlashlightItem : GrabbableObject { }
