/*
 * Tests the plug-in end to end. Each test opens a fresh level with NewLevel and places valuables,
 * players and boxes through the Game helpers. It steps engine frames so the components' Start and
 * Update run, then calls the game methods the plug-in hooks. It checks the results in Stats(), the
 * log text or the overlay labels. Figures such as a Light hit costing 100 are the ones these
 * assertions fix, so a change to the plug-in's rules shows up here first.
 */
using System.Linq;
using ItemStats.Tracking;
using ItemStats.UI;
using UnityEngine;
using Xunit;
using static ItemStats.Tests.Game;

namespace ItemStats.Tests;

/// <summary>One test for each thing the plug-in does, through the plug-in as Plugin loads it.</summary>
public class FeatureTests
{
    [Fact]
    public void Load_AppliesEveryPatchClassAndCreatesTheOverlay()
    {
        // Counts only the types in the plug-in assembly that carry HarmonyPatch directly (inherit
        // false), so the load log must report exactly that many patch classes applied and none
        // failed.
        var patchClasses = typeof(Plugin).Assembly.GetTypes().Count(t => t.GetCustomAttributes(typeof(HarmonyLib.HarmonyPatch), false).Any());
        Assert.Contains($"Patches: {patchClasses} OK, 0 failed", LoadLog);
        // The patch report has to be written before the loaded line, so patching must finish
        // before the plug-in announces itself.
        Assert.True(LoadLog.IndexOf("Patches:") < LoadLog.IndexOf("ItemStats 1.0.0 loaded"));
        // Exactly one overlay behaviour may exist; a second load or a leftover from another test
        // would fail here.
        Assert.Single(Object.FindObjectsOfType<StatsOverlay>());
    }

    [Fact]
    public void Register_CountsSetValuesAndKeepsBonusAndOrbsApart_NewLevelDropsTheOld()
    {
        NewLevel();
        Valuable(1000f);
        // This valuable's own value is 0, and only the override of 500 gives it worth; it must
        // land in Bonus, not in Total.
        Valuable(0f, "Tax Refund").ValuableObject().dollarValueOverride = 500;
        // The EnemyValuable component marks it as an orb, so its 700 goes to Orbs and Total keeps
        // only the 1000 valuable.
        Valuable(700f, "Orb").gameObject.AddComponent<EnemyValuable>();
        // One frame runs Start on the newly added components before the figures are read.
        Step();

        var stats = Stats();
        Assert.Equal((1, 1000f), (stats.Total.Count, stats.Total.Value));
        Assert.Equal((1, 500f), (stats.Bonus.Count, stats.Bonus.Value));
        Assert.Equal((1, 700f), (stats.Orbs.Count, stats.Orbs.Value));

        // After a new level only the 300 valuable may be counted; figures from the first level
        // must not carry over.
        NewLevel();
        Valuable(300f);
        Step();
        Assert.Equal((1, 300f), (Stats().Total.Count, Stats().Total.Value));
    }

    [Fact]
    public void Grabs_CreditTheFirstGrabberAndRecordEveryHolder()
    {
        NewLevel();
        var item = Valuable(1000f);
        var alice = Player("Alice");
        var bob = Player("Bob", 2);
        Step();

        // Alice grabs first and Bob joins by Photon view id, so only Alice counts as finder, while
        // the 1000 extracted is split evenly, 500 to each holder.
        item.GrabStarted(alice);
        item.GrabPlayerAddRPC(bob.GetComponent<Photon.Pun.PhotonView>().ViewID);
        Extract(item);

        var players = Stats().Players.ToDictionary(p => p.Name);
        Assert.Equal(1, players["Alice"].Found);
        Assert.Equal(0, players["Bob"].Found);
        Assert.Equal(500f, players["Bob"].Extracted);
    }

    [Fact]
    public void Extraction_BooksCurrentValueSplitBetweenHoldersAndUnheldApart()
    {
        NewLevel();
        var held = Valuable(1000f);
        var pushed = Valuable(600f);
        var alice = Player("Alice");
        Step();
        held.GrabStarted(alice);
        // The 200 break lowers the held item to 800, so extraction books 800 + 600 = 1400. All 800
        // goes to Alice as sole holder, and the never-held 600 stays unassigned.
        held.Detector().BreakRPC(200f, true);

        Extract(held, pushed);

        var stats = Stats();
        Assert.Equal((2, 1400f), (stats.Extracted.Count, stats.Extracted.Value));
        Assert.Equal(800f, stats.Players.Single().Extracted);
        Assert.Equal(600f, stats.ExtractedUnassigned);
    }

    [Fact]
    public void Damage_IsBookedToTheTrapTheMonsterOrTheHolder()
    {
        NewLevel();
        var trapped = Valuable(1000f);
        var bitten = Valuable(1000f);
        var held = Valuable(1000f);
        var alice = Player("Alice");
        Step();

        // A plain collider counts as a trap; a Light hit on a 1000 valuable is expected to cost
        // 100.
        Collider().HitPhysObject(trapped, HurtCollider.BreakImpact.Light);
        var monster = Collider("Claw");
        // Giving the collider an enemyHost is what turns its hits into monster damage; the Medium
        // hit is expected to cost 200.
        monster.enemyHost = monster.gameObject.AddComponent<Enemy>();
        monster.HitPhysObject(bitten, HurtCollider.BreakImpact.Medium);
        held.GrabStarted(alice);
        // A 300 break while Alice holds the item is booked to her, so three damaged items total
        // 100 + 200 + 300 = 600.
        held.Detector().BreakRPC(300f, true);

        var stats = Stats();
        Assert.Equal(100f, stats.Cause(CauseKind.Trap));
        Assert.Equal(200f, stats.Cause(CauseKind.Monster));
        Assert.Equal(300f, stats.Cause(CauseKind.Player, "Alice"));
        Assert.Equal((3, 600f), (stats.Damaged.Count, stats.Damaged.Value));
    }

    [Fact]
    public void Destruction_CountsTheOriginalAndLosesWhatWasLeft_CosmeticsToo()
    {
        NewLevel();
        var item = Valuable(1000f);
        var broken = Valuable(600f);
        var alice = Player("Alice");
        var cosmetic = Thing("Cosmetic Box");
        cosmetic.AddComponent<CosmeticWorldObject>();
        Step();
        item.Detector().BreakRPC(400f, true);
        broken.GrabStarted(alice);

        // The first item already lost 400 and is destroyed at 600; Destroyed counts its original
        // 1000 and Damaged adds the remaining 600 as lost.
        item.Detector().DestroyObject();
        // A break that takes the whole value destroys the valuable inside BreakRPC.
        broken.Detector().BreakRPC(600f, true);
        cosmetic.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject();
        // Object.Destroy only marks objects, so a frame must run before the destructions are
        // final.
        Step();

        var stats = Stats();
        // Destroyed is 1000 + 600 originals, and Damaged is 400 + 600 from the first item plus 600
        // from the second, 1600 in all. Only the held one's 600 goes to Alice.
        Assert.Equal((2, 1600f), (stats.Destroyed.Count, stats.Destroyed.Value));
        Assert.Equal(1600f, stats.Damaged.Value);
        Assert.Equal(600f, stats.Cause(CauseKind.Player, "Alice"));
        Assert.Equal(1, stats.Cosmetics.Destroyed);
        // No error line may appear, since destroying inside BreakRPC and again at the frame's end
        // must not throw.
        Assert.DoesNotContain("[Error", Log);
    }

    [Fact]
    public void RestoredValue_HealsAndResetsShow_LoweredOriginalKeepsTheHaulCheck()
    {
        NewLevel();
        var healed = Valuable(1000f);
        var reset = Valuable(1000f);
        var cube = Valuable(1000f, "Cube");
        Step();
        healed.Detector().BreakRPC(300f, true);
        healed.Detector().HealLogic(100f);
        reset.Detector().BreakRPC(500f, true);
        reset.ValuableObject().DollarValueSetRPC(1000f);
        var burst = cube.gameObject.AddComponent<ValuableCubeOfKnowledge>();
        burst.valuableObject = cube.ValuableObject();
        burst.FinalBurstApply(800f);

        // Healed adds the 100 heal to the 500 restored by setting the reset item back to 1000.
        Assert.Equal(600f, Stats().Healed);
        LevelTracker.LogSummary();
        // After the cube's final burst the haul check in the summary must still agree on $3,000
        // for the three valuables.
        Assert.Contains("game $3,000, ours $3,000 → OK", Log);
    }

    [Fact]
    public void ValuableBoxes_AbsorbExtractWithCarriedValueAndExplode()
    {
        NewLevel();
        var kept = Valuable(400f);
        var lost = Valuable(300f);
        var box = Thing("Box").AddComponent<ItemValuableBox>();
        var doomed = Thing("Box").AddComponent<ItemValuableBox>();
        box.ExtractionValue = 500f;
        Step();

        box.StartAbsorbLocal(kept);
        // Absorbing the 400 valuable counts it as in a box right away.
        Assert.Equal((1, 400f), (Stats().InBox.Count, Stats().InBox.Value));
        doomed.StartAbsorbLocal(lost);
        // Exploding the second box loses the 300 valuable inside it, booked as destroyed and
        // damaged.
        doomed.ExplodeValuableBox();
        Extract(box.GetComponent<PhysGrabObject>());

        var stats = Stats();
        // Extracting the box extracts its one valuable at 400, while the box's own 500 is booked
        // as Transferred.
        Assert.Equal((1, 400f), (stats.Extracted.Count, stats.Extracted.Value));
        Assert.Equal(500f, stats.Transferred);
        Assert.Equal((1, 300f), (stats.Destroyed.Count, stats.Damaged.Value));
    }

    [Fact]
    public void CosmeticBoxes_AreCountedFoundExtractedAndDestroyed()
    {
        NewLevel();
        var found = Thing("Cosmetic Box");
        found.AddComponent<CosmeticWorldObject>();
        Thing("Cosmetic Box").AddComponent<CosmeticWorldObject>();
        var alice = Player("Alice");
        Step();

        found.GetComponent<PhysGrabObject>().GrabStarted(alice);
        // Grabbing one of two cosmetic boxes makes it found: 2 in total, 1 found and still in the
        // level, 1 not found.
        Assert.Equal((2, 1, 1), (Stats().Cosmetics.Total, Stats().Cosmetics.FoundLeft, Stats().Cosmetics.NotFound));
        Extract(found.GetComponent<PhysGrabObject>());
        Assert.Equal(1, Stats().Cosmetics.Extracted);
    }

    [Fact]
    public void VoidStaff_FieldWhereTheProjectileLandedBelongsToItsCaster()
    {
        NewLevel();
        var hit = Valuable(1000f, at: new Vector3(10, 0, 0));
        var pulled = Valuable(1000f, at: new Vector3(11, 0, 0));
        var alice = Player("Alice");
        Step();
        var projectile = new GameObject("Void Ball").AddComponent<SlowProjectile>();
        projectile.transform.position = new Vector3(10, 0, 0);
        projectile.playerCausingHurt = alice.playerAvatar;
        // The projectile lands at x = 10 with Alice as its caster; the resource path names the
        // field it spawns on hit.
        projectile.prefabToInstantiateOnHit.ResourcePath = "Void Field";

        projectile.DestroyLogic();
        // A frame runs so the spawned field's components start before its collider is used.
        Step();
        Object.FindObjectsOfType<SlowWalkerAttack>().Single().GetComponentInChildren<HurtCollider>().HitPhysObject(hit, HurtCollider.BreakImpact.Light);
        pulled.Detector().BreakRPC(250f, true);

        // Both losses, the 100 Light hit inside the field and the 250 break, go to Alice: 100 +
        // 250 = 350.
        Assert.Equal(350f, Stats().Cause(CauseKind.Player, "Alice"));
    }

    [Fact]
    public void LevelEnd_LogsTheSummaryOnceWithTheHaulCheck()
    {
        NewLevel();
        Valuable(1000f);
        Step();

        Run.ChangeLevel(true, false);
        // ChangeLevel already finished the level, so this second Finish must not log another
        // summary.
        LevelTracker.Finish(EndReason.LevelCompleted);

        // Splitting on the heading and skipping the text before it leaves one part for each
        // summary, so exactly one must exist.
        Assert.Single(Log.Split("=== ItemStats (").Skip(1));
        Assert.Contains("=== ItemStats (LevelCompleted) ===", Log);
        Assert.Contains("Check against the game (haulGoalMax): game $1,000, ours $1,000 → OK", Log);
        Assert.Equal(EndReason.LevelCompleted, LevelStats.Last.Reason);
    }

    [Fact]
    public void F9_WritesTheCurrentFiguresToTheLog()
    {
        NewLevel();
        Valuable(1000f);
        Step();

        Press(KeyCode.F9);

        Assert.Contains("=== ItemStats (Manual) ===", Log);
        // The column padding is part of the expected text, so a change to the summary layout
        // breaks this line.
        Assert.Contains("Total in level:            1 pcs  $1,000", Log);
    }

    [Fact]
    public void SummaryPanel_OpensAfterTheLevel_F8Toggles_HidesInTheMenuAndTheNextLevel()
    {
        NewLevel();
        var item = Valuable(1000f);
        var alice = Player("Alice");
        Step();
        item.GrabStarted(alice);
        Collider().HitPhysObject(item, HurtCollider.BreakImpact.Light);
        Run.ChangeLevel(true, false);
        Step();

        Assert.Contains("Level completed", Overlay);
        // Colour tags, the minus sign and triple spaces are stripped first, so only the row label
        // and its tab layout are compared.
        Assert.Contains("Traps\t\t$", Overlay.Replace("<color=#ff8a8a>−", "").Replace("</color>", "").Replace("   ", ""));
        // Alice found one item and extracted nothing, so her row shows 1 and $0.
        Assert.Contains("Alice\t1\t$0\t–", Overlay);
        Press(KeyCode.F8);
        // The first F8 hides the panel, leaving no labels; the second shows it again.
        Assert.Empty(GUI.Labels);
        Press(KeyCode.F8);
        Assert.Contains("Level statistics", Overlay);
        // Entering the next level must close the panel.
        Run.SetLevel(LevelKind.Level);
        Step();
        Assert.Empty(GUI.Labels);
    }

    [Fact]
    public void LivePanel_ShowsStartExtractedAndLeft_RefreshedAfterExtraction()
    {
        NewLevel();
        var item = Valuable(1000f);
        Valuable(500f);
        // Two and a half seconds let the start notice appear before F8 opens the live panel.
        Step(2.5f);
        Press(KeyCode.F8);
        Assert.Contains("At the start</b>\t2 pcs\t<b>$1,500</b>", Overlay);

        Extract(item);
        Step();

        Assert.Contains("Extracted</color>\t1 pcs\t$1,000", Overlay);
        Assert.Contains("Left in level</color>\t1 pcs\t$500", Overlay);
    }

    [Fact]
    public void LevelStart_ShowsCountAndValueAfterTwoSecondsForItsDuration()
    {
        NewLevel();
        Valuable(1000f);
        // The notice must not show at 1.5 s but must show at 2.5 s. After 10.5 s it is gone.
        Step(1.5f);
        Assert.DoesNotContain("Valuables in this level", Overlay);
        Step(1f);
        Assert.Contains("1 pcs   ·   <color=#7ee07e>$1,000</color>", Overlay);
        Step(8f);
        Assert.Empty(GUI.Labels);

        NewLevel();
        // With the option off, the notice never appears, even after three seconds.
        PluginConfig.LevelStartInfo.Value = false;
        Valuable(1000f);
        Step(3f);
        Assert.Empty(GUI.Labels);
    }

    [Fact]
    public void Explanations_F7AddsTheColumnOnlyWhileThePanelIsOpen()
    {
        NewLevel();
        Valuable(1000f);
        PluginConfig.LevelStartInfo.Value = false;
        Step(2.5f);
        // F7 pressed while the panel is closed must not show explanations when the panel then
        // opens.
        Press(KeyCode.F7);
        Press(KeyCode.F8);
        Assert.DoesNotContain("at their original value", Overlay);

        Press(KeyCode.F7);
        Assert.Contains("Valuables in the level when it started, at their original value.", Overlay);
        // The last two presses switch the explanations and the panel off again.
        Press(KeyCode.F7);
        Press(KeyCode.F8);
    }

    [Fact]
    public void Language_SetOrFollowingTheGame_WithItsNumberFormat()
    {
        NewLevel();
        Valuable(5500f);
        Step();
        Run.ChangeLevel(true, false);
        PluginConfig.Language.Value = UiLanguage.German;
        Step();
        Assert.Contains("Level geschafft", Overlay);
        // German uses a dot to group thousands: 5500 shows as $5.500.
        Assert.Contains("$5.500", Overlay);

        PluginConfig.Language.Value = UiLanguage.Auto;
        // With Auto the game's locale decides; French groups with a space, and an unknown locale
        // falls back to English.
        SemiFunc.localeCode = "fr-FR";
        Step();
        Assert.Contains("$5 500", Overlay);
        Assert.DoesNotContain("Level completed", Overlay);
        SemiFunc.localeCode = "xx-YY";
        Step();
        Assert.Contains("Level completed", Overlay);
    }

    [Fact]
    public void EventLog_LogsEveryTrackedEventWhenSwitchedOn()
    {
        NewLevel();
        PluginConfig.LogEvents.Value = true;
        var item = Valuable(1000f);
        var alice = Player("Alice");
        Step();

        item.GrabStarted(alice);
        Extract(item);

        Assert.Contains("[event] Vase: first picked up by Alice", Log);
        Assert.Contains("[event] Vase: extracted for $1,000", Log);
    }

    [Fact]
    public void Errors_AreLoggedThreeTimesAPlaceAndTypeThenWarnedOnce_NewLevelResets()
    {
        NewLevel();
        for (var i = 0; i < 5; i++)
        {
            // Five identical reports: three are logged and a single warning covers the rest of
            // this type.
            Errors.Report("Some patch", new System.InvalidOperationException("boom"));
        }

        // A different exception type gets its own count, so four error lines appear in all.
        Errors.Report("Some patch", new System.ArgumentException("other"));
        Assert.Equal(4, Log.Split("[Error:ItemStats] Some patch:").Length - 1);
        Assert.Single(Log.Split("further InvalidOperationException errors").Skip(1));

        Valuable(1000f);
        Step();
        ClearLog();
        // After a new level the counts start again, so the same error is logged once more.
        Errors.Report("Some patch", new System.InvalidOperationException("boom"));
        Assert.Contains("Some patch: System.InvalidOperationException", Log);
    }
}
