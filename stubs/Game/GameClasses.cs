// Stand-in for the game's own classes: the round, whose ship leaves and whose new round starts when the
// example says so, and the HUD, whose chat prints each line to standard output.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public bool allPlayersDead;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeaveAutomatically(bool leavingOnMidnight = false)
    {
        Console.WriteLine("[Game] The ship leaves" + (allPlayersDead ? " with the whole crew dead." : "."));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        allPlayersDead = false;
        Console.WriteLine("[Game] A new round starts.");
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    public void AddTextToChatOnServer(string chatMessage, int playerId = -1)
    {
        Console.WriteLine("[Chat] " + chatMessage);
    }
}
