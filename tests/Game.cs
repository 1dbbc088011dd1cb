using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using ItemStats;
using ItemStats.Tracking;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ItemStats.Tests;

/// <summary>
/// The game around the plug-in, in the stand-ins: one run manager, the plug-in loaded once as BepInEx
/// loads it with its real Harmony patches, and the log kept for reading.
/// </summary>
internal static class Game
{
    private static readonly StringWriter Output = new();

    static Game()
    {
        Console.SetOut(Output);
        new GameObject("Run Manager").AddComponent<RunManager>();
        Chainloader.Start(typeof(Plugin).Assembly);
        LoadLog = Output.ToString();
    }

    /// <summary>What the plug-in logged while it loaded.</summary>
    public static string LoadLog { get; }

    public static RunManager Run => RunManager.instance;

    /// <summary>What was logged since the last NewLevel or ClearLog.</summary>
    public static string Log => Output.ToString();

    public static string Overlay => string.Join("\n", GUI.Labels);

    public static void ClearLog() => Output.GetStringBuilder().Clear();

    /// <summary>A fresh level with default settings; the items made before the next Step register in it.</summary>
    public static void NewLevel()
    {
        PluginConfig.Bind(new BepInEx.Configuration.ConfigFile(""));
        SemiFunc.localeCode = "en-US";
        // Through the lobby, as a run goes, so the last level's screens close.
        Run.SetLevel(LevelKind.Lobby);
        Step();
        Run.SetLevel(LevelKind.Level);
        ClearLog();
    }

    public static void Step(float seconds = 0.1f) => EngineLoop.Run(seconds);

    public static void Press(KeyCode key)
    {
        EngineLoop.Press(key);
        EngineLoop.Step(0.1f);
    }

    public static PhysGrabObject Valuable(float value, string name = "Vase", Vector3 at = default)
    {
        var go = Thing("Valuable " + name, at);
        go.AddComponent<ValuableObject>().valuePreset = value;
        return go.GetComponent<PhysGrabObject>();
    }

    public static GameObject Thing(string name, Vector3 at = default)
    {
        var go = new GameObject(name + "(Clone)");
        go.transform.position = at;
        go.AddComponent<PhysGrabObject>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        return go;
    }

    public static PhysGrabber Player(string name, int actor = 1)
    {
        var go = new GameObject("Player " + name);
        var view = go.AddComponent<Photon.Pun.PhotonView>();
        view.OwnerActorNr = actor;
        view.ViewID = actor * 1000 + 1;
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.playerName = name;
        avatar.photonView = view;
        var grabber = go.AddComponent<PhysGrabber>();
        grabber.playerAvatar = avatar;
        go.AddComponent<PlayerHealth>().playerAvatar = avatar;
        return grabber;
    }

    public static ValuableObject ValuableObject(this PhysGrabObject grab) => grab.GetComponent<ValuableObject>();

    public static PhysGrabObjectImpactDetector Detector(this PhysGrabObject grab) => grab.GetComponent<PhysGrabObjectImpactDetector>();

    public static HurtCollider Collider(string name = "Trap")
    {
        return new GameObject(name).AddComponent<HurtCollider>();
    }

    public static void Extract(params PhysGrabObject[] items)
    {
        RoundDirector.instance.dollarHaulList.AddRange(items.Select(i => i.gameObject));
        new GameObject("Extraction Point").AddComponent<ExtractionPoint>().DestroyAllPhysObjectsInHaulList();
    }

    public static LevelStats Stats() => LevelTracker.BuildStats(EndReason.Manual);

    public static float Cause(this LevelStats stats, CauseKind kind, string player = null) =>
        stats.DamageByCause.Where(c => c.Kind == kind && c.PlayerName == player).Sum(c => c.Value);
}
