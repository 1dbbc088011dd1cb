/*
 * Tests the rules under the features: the order and time windows in which
 * LevelTracker.ResolveCause picks a cause, how a box's pay-back is shared among its contents, when
 * a level's summary is written, and how Tr picks a language and formats money. The tests drive
 * LevelTracker directly where the features would hide the rule. Frames are stepped to move
 * Time.time past each window.
 */
using System.Linq;
using ItemStats.Tracking;
using ItemStats.UI;
using Xunit;
using static ItemStats.Tests.Game;

namespace ItemStats.Tests;

/// <summary>The rules the features rest on: the cause order and windows, the box's split, Finish, Tr.</summary>
public class RuleTests
{
    /// <summary>
    /// Returns the cause kind with the source text ResolveCause writes out, so each assertion can
    /// check both.
    /// </summary>
    private static (CauseKind Kind, string Source) Resolve(PhysGrabObject item)
    {
        var cause = LevelTracker.ResolveCause(item.ValuableObject(), item, out var source);
        return (cause.Kind, source);
    }

    [Fact]
    public void ResolveCause_FollowsItsOrderAndTimeWindows()
    {
        NewLevel();
        var held = Valuable(1000f);
        var loose = Valuable(1000f);
        var alice = Player("Alice");
        Step();

        held.GrabStarted(alice);
        LevelTracker.OnHurtColliderHit(held.ValuableObject(), DamageCause.Trap);
        // Once a trap hit has explained a loss, the next loss of the held item falls back to its
        // holder.
        Assert.Equal((CauseKind.Trap, "HurtCollider"), Resolve(held));
        // A hit explains one loss only, and only within half a second.
        Assert.Equal((CauseKind.Player, "held"), Resolve(held));
        LevelTracker.OnHurtColliderHit(held.ValuableObject(), DamageCause.Trap);
        // A fresh hit older than 0.6 s no longer counts either.
        Step(0.6f);
        Assert.Equal((CauseKind.Player, "held"), Resolve(held));

        held.GrabEnded(alice);
        Assert.Equal(CauseKind.Trap, Resolve(held).Kind);
        Step(3f);
        alice.GetComponent<PlayerHealth>().Hurt(10, 0);
        // After a three-second wait, Alice being hurt and dropping the item turns the cause into a
        // monster.
        Assert.Equal((CauseKind.Monster, "dropped after a monster hit"), Resolve(held));
        Step(3.1f);
        Assert.Equal((CauseKind.Player, "let go < 3 s"), Resolve(held));

        var enemy = new UnityEngine.GameObject("Enemy") { tag = "Enemy" };
        loose.Detector().OnCollisionStay(new UnityEngine.Collision { transform = enemy.transform });
        Assert.Equal(CauseKind.Monster, Resolve(loose).Kind);
        // Touching an enemy-tagged object explains a loss for up to about three seconds; after 3.1
        // s nothing is left to blame.
        Step(3.1f);
        Assert.Equal((CauseKind.Environment, "nothing"), Resolve(loose));
    }

    [Fact]
    public void Box_SplitsItsPayBackOverItsContents_CarriedOverBelowOneDollarIgnored()
    {
        NewLevel();
        var shaken = Valuable(1000f);
        var kept = Valuable(300f);
        var lossy = Thing("Box").AddComponent<ItemValuableBox>();
        var full = Thing("Box").AddComponent<ItemValuableBox>();
        Step();
        lossy.StartAbsorbLocal(shaken);
        full.StartAbsorbLocal(kept);
        // The box lost a fifth of its contents' value; the other carries fifty cents from earlier.
        lossy.ExtractionValue = 800f;
        full.ExtractionValue = 300.5f;

        Extract(lossy.GetComponent<PhysGrabObject>(), full.GetComponent<PhysGrabObject>());

        var stats = Stats();
        // The lossy box pays 800 for its 1000 valuable and the other pays 300, so extracted is 800
        // + 300 = 1100.
        Assert.Equal((2, 1100f), (stats.Extracted.Count, stats.Extracted.Value));
        // The 0.5 carried by the full box is below one dollar, so nothing is booked as
        // transferred.
        Assert.Equal(0f, stats.Transferred);
    }

    [Fact]
    public void Finish_OncePerLevel_NotOnARestart_FailureWins_LeavingEndsTheLevel()
    {
        NewLevel();
        Valuable(1000f);
        Step();
        // A restart must not write a summary.
        Run.restarting = true;
        Run.ChangeLevel(true, false);
        Assert.DoesNotContain("=== ItemStats", Log);

        Run.SetLevel(LevelKind.Level);
        // A failed change wins over a completed one, so the summary is headed LevelFailed.
        Run.ChangeLevel(true, true);
        Assert.Contains("=== ItemStats (LevelFailed) ===", Log);
        Step();
        Assert.Contains("<color=#ff6b6b>Level failed</color>", Overlay);

        NewLevel();
        Valuable(1000f);
        Step();
        // A change that is not a completion is logged as MoneyStep.
        Run.ChangeLevel(false, false);
        Assert.Contains("=== ItemStats (MoneyStep) ===", Log);

        NewLevel();
        Valuable(1000f);
        Step();
        Run.LeaveToMainMenu();
        // Leaving for the main menu writes one summary headed Left and hides the overlay.
        Step(1f);
        Assert.Single(Log.Split("=== ItemStats (Left) ===").Skip(1));
        Assert.Equal("Left the level", Tr.Reason(LevelStats.Last.Reason));
        Assert.Empty(UnityEngine.GUI.Labels);
    }

    [Fact]
    public void Tr_FallsBackToEnglish_MatchesTheLanguageWithoutItsRegion_FormatsNumbers()
    {
        NewLevel();
        PluginConfig.Language.Value = UiLanguage.Thai;
        // Thai lacks this text, so the English one is used.
        Assert.Equal(Translations.English[TextId.ExplTotalInLevel], Tr.T(TextId.ExplTotalInLevel));

        PluginConfig.Language.Value = UiLanguage.Auto;
        SemiFunc.localeCode = "de-AT";
        Step();
        Assert.Equal("Level geschafft", Tr.T(TextId.LevelCompleted));
        // With de-AT the German texts are used; -1234.6 rounds to 1235, without a sign, grouped
        // with a dot.
        Assert.Equal("$1.235", Tr.Money(-1234.6f));

        PluginConfig.Language.Value = UiLanguage.Czech;
        Assert.Equal("$1 235", Tr.Money(1234.6f));
    }
}
