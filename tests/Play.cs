using TheGreatGame.Client;
using TheGreatGame.Player;
using UnityEngine;

namespace TheGreatGame.Tests;

/// <summary>A fresh game booted by the player stand-in, as a person runs it.</summary>
public sealed class Play
{
    public readonly Host Host = new Host(TextWriter.Null);

    public Play()
    {
        // Clears every object a previous test left in the scene, so each Play boots into an empty
        // one.
        foreach (var go in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None)) UnityEngine.Object.Destroy(go);
        Host.Boot();
        Host.Run("frames 2");
    }

    public static GameSession Game => GameSession.Instance;

    public string Do(params string[] lines)
    {
        foreach (var line in lines) Host.Run(line);
        return Host.Screen();
    }
}
