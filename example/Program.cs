// The host's part: it plays the game around ItemStats in the stand-ins, loads the plug-in as BepInEx
// would, steps frames, presses keys, and prints the log and what the overlay draws.
//   (no arguments)                     one single-player level
//   --host PORT [--without-itemstats]  waits for a player to join, then plays the level with them
//   --join PORT                        joins, follows the host's levels, ends when the host leaves
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Simulated seconds per frame. Wait turns seconds into frames with it, so Wait(3f) runs 30
    /// frames. In a room each frame also sleeps this long in real time.
    /// </summary>
    const float Frame = 0.1f;
    /// <summary>
    /// The overlay text printed last. Step prints only when the drawn text differs from it. Because
    /// it starts empty, an overlay that never draws anything prints nothing at all.
    /// </summary>
    static string _shown = "";
    /// <summary>
    /// True when hosting or joining. It makes every Step sleep and lengthens the wait in the shop.
    /// </summary>
    static bool _networked;

    static int Main(string[] args)
    {
        // The port is the second argument for both --host and --join. With fewer than two
        // arguments it is 0, and a second argument that is not a number makes int.Parse throw
        // before anything runs.
        var port = args.Length > 1 ? int.Parse(args[1]) : 0;
        var run = new GameObject("Run Manager").AddComponent<RunManager>();
        if (!args.Contains("--without-itemstats"))
        {
            // BepInEx loads the plug-in's file and adds its plug-in class to its manager object.
            Chainloader.Start(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ItemStats.dll")));
        }

        Step();
        if (args.FirstOrDefault() == "--join")
        {
            return Join(port);
        }

        Avatar second = null;
        if (args.FirstOrDefault() == "--host")
        {
            _networked = true;
            // CreateRoom listens on the port itself. When another process already holds that port,
            // the run exits with code 1 before any level starts.
            if (!PhotonNetwork.CreateRoom(port))
            {
                Console.WriteLine($"Port {port} is taken");
                return 1;
            }

            Console.WriteLine($"Room open on port {port}, waiting for a player to join");
            // There is no timeout: the host keeps stepping frames, each sleeping 0.1 s, until the
            // joining process is counted in the room.
            while (PhotonNetwork.CurrentRoom.PlayerCount < 2)
            {
                Step();
            }

            Console.WriteLine("A player joined");
        }

        run.ChangeLevel(false, false);   // the lobby
        run.ChangeLevel(false, false);   // the level
        Console.WriteLine("== A level starts");
        // Actor 1 is the master client, and the first process to join is given actor 2, so the
        // second avatar stands for that player.
        var local = new Avatar("Alice", 1);
        if (_networked)
        {
            second = new Avatar("Bob", 2);
        }

        var vase = Valuable("Vase", 1200f, new Vector3(0, 0, 0));
        var clock = Valuable("Clock", 800f, new Vector3(5, 0, 0));
        var painting = Valuable("Painting", 2500f, new Vector3(10, 0, 0));
        var bottle = Valuable("Bottle", 400f, new Vector3(15, 0, 0));
        // Beside the plain valuables, the level holds one already discovered, one with a zero
        // preset and a dollar override of 1000, and one carrying an EnemyValuable.
        Valuable("Lamp", 600f, new Vector3(20, 0, 0)).GetComponent<ValuableObject>().discovered = true;
        Valuable("Tax Refund", 0f, new Vector3(25, 0, 0)).GetComponent<ValuableObject>().dollarValueOverride = 1000;
        Valuable("Monster Orb", 1500f, new Vector3(30, 0, 0)).gameObject.AddComponent<EnemyValuable>();
        // Thing gives a grabbable object with an impact detector but no ValuableObject, so the
        // cosmetic box and the valuable box are not valuables.
        var cosmetic = Thing("Cosmetic Box", new Vector3(35, 0, 0));
        cosmetic.AddComponent<CosmeticWorldObject>().rarity = CosmeticWorldObject.Rarity.Rare;
        var box = Thing("Valuable Box", new Vector3(40, 0, 0));
        box.AddComponent<ItemValuableBox>();
        var extraction = new GameObject("Extraction Point").AddComponent<ExtractionPoint>();
        Wait(3f);

        Console.WriteLine("== Alice picks up the vase, lets it go, and it breaks on the floor");
        Grab(vase, local);
        Wait(0.5f);
        // The grab ends before the break, so the vase breaks while no one holds it.
        vase.GrabEnded(local.Grabber);
        vase.GetComponent<PhysGrabObjectImpactDetector>().BreakRPC(300f, true);
        Wait(0.5f);

        Console.WriteLine("== A trap's collider hits the clock");
        new GameObject("Spike Trap").AddComponent<HurtCollider>().HitPhysObject(clock, HurtCollider.BreakImpact.Medium);
        Wait(0.5f);

        Console.WriteLine("== Alice picks up the cosmetic box, then puts the bottle into the valuable box");
        Grab(cosmetic.GetComponent<PhysGrabObject>(), local);
        Grab(bottle, local);
        box.GetComponent<ItemValuableBox>().StartAbsorbLocal(bottle);
        Wait(0.5f);

        // Only in a hosted game: the second player's grab, sent through the RPC with ViewID 2001,
        // comes before the local avatar's grab below.
        if (second != null)
        {
            Console.WriteLine("== Bob grabs the painting too");
            painting.GrabPlayerAddRPC(second.View.ViewID);
        }

        Console.WriteLine("== Alice carries the painting to the extraction point, which takes it");
        Grab(painting, local);
        // The painting has to be in the haul list before the extraction point runs, because it
        // destroys objects taken from that list.
        RoundDirector.instance.dollarHaulList.Add(painting.gameObject);
        extraction.DestroyTheFirstPhysObjectsInHaulList();
        Wait(1f);

        Console.WriteLine("== F8: the live panel");
        Press(KeyCode.F8);
        Wait(1f);
        Console.WriteLine("== F7: explanations");
        Press(KeyCode.F7);
        Wait(1f);
        // The panels close in the reverse order they opened, each press taking one frame.
        Press(KeyCode.F7);
        Press(KeyCode.F8);
        Console.WriteLine("== F9: the figures to the log");
        Press(KeyCode.F9);
        Wait(2f);

        Console.WriteLine("== The level is completed; the run goes to the shop");
        run.ChangeLevel(true, false);
        // In a room this is 60 frames, about 6 s of real time. That is longer than the 3 s the
        // joining process waits after a level change, so it still presses F8 in the shop.
        Wait(_networked ? 6f : 2f);
        if (_networked)
        {
            Console.WriteLine("== The host leaves");
            run.LeaveToMainMenu();
            Step();
        }

        return 0;
    }

    /// <summary>Follows the host, pressing F8 a while into each level and after it, until the host leaves.</summary>
    static int Join(int port)
    {
        _networked = true;
        if (!PhotonNetwork.JoinRoom(port))
        {
            Console.WriteLine($"No room on port {port}");
            return 1;
        }

        Console.WriteLine($"Joined the room on port {port} as player {PhotonNetwork.LocalPlayer.ActorNumber}");
        // A new level shows up as a new LevelGenerator.Instance. Starting from the one present at
        // joining means the loop reacts only to the host's next change.
        var level = LevelGenerator.Instance;
        var since = 0f;
        var pressed = false;
        // InRoom turns false when the host's connection closes, because a player who is not master
        // client then clears the room.
        while (PhotonNetwork.InRoom)
        {
            if (LevelGenerator.Instance != level)
            {
                level = LevelGenerator.Instance;
                // The 3 s delay before F8 counts from this change, in simulated time.
                since = Time.time;
                pressed = false;
                Console.WriteLine($"== The host moves the run to: {RunManager.instance.levelCurrent}");
            }

            // In a level the panel is opened by hand; after one, only where it did not open by itself.
            if (!pressed && Time.time - since > 3f && RunManager.instance.levelCurrent != LevelKind.MainMenu
                && (SemiFunc.RunIsLevel() || GUI.Labels.Count == 0))
            {
                pressed = true;
                Console.WriteLine("== F8");
                Press(KeyCode.F8);
            }

            Step();
        }

        Console.WriteLine("== The host left the room");
        return 0;
    }

    sealed class Avatar
    {
        public readonly PhotonView View;
        public readonly PhysGrabber Grabber;

        public Avatar(string name, int actor)
        {
            var go = new GameObject("Player " + name);
            View = go.AddComponent<PhotonView>();
            View.OwnerActorNr = actor;
            // Actors 1 and 2 get ViewIDs 1001 and 2001, one per actor, so PhotonView.Find resolves
            // each avatar's view by its id.
            View.ViewID = actor * 1000 + 1;
            var avatar = go.AddComponent<PlayerAvatar>();
            avatar.playerName = name;
            avatar.photonView = View;
            Grabber = go.AddComponent<PhysGrabber>();
            Grabber.playerAvatar = avatar;
            go.AddComponent<PlayerHealth>().playerAvatar = avatar;
        }
    }

    static void Grab(PhysGrabObject target, Avatar player) => target.GrabStarted(player.Grabber);

    static GameObject Thing(string name, Vector3 at)
    {
        // Unity names instantiated copies with a "(Clone)" suffix, so this gives names such as
        // "Valuable Vase(Clone)", as spawned objects would have.
        var go = new GameObject(name + "(Clone)");
        go.transform.position = at;
        go.AddComponent<PhysGrabObject>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        return go;
    }

    static PhysGrabObject Valuable(string name, float value, Vector3 at)
    {
        var go = Thing("Valuable " + name, at);
        go.AddComponent<ValuableObject>().valuePreset = value;
        return go.GetComponent<PhysGrabObject>();
    }

    static void Press(KeyCode key)
    {
        // The key counts as pressed only in the single frame that Step runs right after.
        EngineLoop.Press(key);
        Step();
    }

    static void Wait(float seconds)
    {
        // The 0.001 margin keeps float sums of 0.1 from adding a frame: Wait(0.5f) runs five
        // frames, at t = 0 up to 0.4.
        for (var t = 0f; t < seconds - 0.001f; t += Frame)
        {
            Step();
        }
    }

    /// <summary>A drawn row without its rich-text tags, its cells in columns.</summary>
    static string Line(string label)
    {
        // Tags are stripped before splitting on tabs, so "<b>Vase</b>\t1,200" becomes the cells
        // "Vase" and "1,200".
        var cells = Regex.Replace(label, "<[^>]+>", "").Split('\t');
        // With several cells, the first is padded to 34 characters and each of the others is
        // right-aligned in 11 after a space. A single cell is printed as it is.
        return "  | " + cells[0].PadRight(cells.Length > 1 ? 34 : 0) + string.Concat(cells.Skip(1).Select(c => " " + c.PadLeft(11)));
    }

    /// <summary>One frame; in a room at about real speed, so the other process keeps up. Prints the overlay when it changes.</summary>
    static void Step()
    {
        EngineLoop.Step(Frame);
        if (_networked)
        {
            // Sleeps 100 ms so frames run at about real speed and the other process, which
            // dispatches once a frame, keeps pace.
            Thread.Sleep((int)(Frame * 1000));
        }

        var text = string.Join(Environment.NewLine, GUI.Labels.Select(Line));
        if (text != _shown)
        {
            _shown = text;
            // When the overlay empties after showing rows, that change is printed as its own line.
            Console.WriteLine(text.Length == 0 ? "  (the overlay shows nothing)" : "  overlay:" + Environment.NewLine + text);
        }
    }
}
