using System.Collections.Generic;
using ItemStats.Network;
using ItemStats.Tracking;
using UnityEngine;

namespace ItemStats.UI;

/// <summary>
/// Draws the summary for the most recently finished level in the top left. Anchors to a fixed reference height
/// (1080p) and scales that with the configured factor, so layout and font sizes look the same at any resolution.
/// </summary>
internal sealed class StatsOverlay : MonoBehaviour
{
    private const float DesignHeight = 1080f;
    private const float PanelWidth = 470f;
    private const float ExplainWidth = 400f;
    private const float Margin = 40f;

    private const float ColName = 250f;
    private const float ColCount = 60f;
    private const float ColValue = 120f;

    /// <summary>Grace period so the level-start screen waits until the level and its starting value are up.</summary>
    private const float LevelStartDelay = 2f;
    /// <summary>Fade-out at the end of the level-start screen, in seconds, so it disappears cleanly.</summary>
    private const float FadeSeconds = 1f;

    /// <summary>Whether the summary overlay is currently shown.</summary>
    private bool _visible;

    /// <summary>Finished-level revision the overlay was last shown for, so auto-show fires only once per level.</summary>
    private int _shownRevision;

    /// <summary>The level the overlay is bound to. Hides once the summary belongs to a different level.</summary>
    private LevelGenerator _shownIn;

    /// <summary>Current level instance, used to detect a new level on our own clock rather than the engine's event.</summary>
    private LevelGenerator _startLevel;
    /// <summary>When that level was first seen, so the start screen can wait out the grace period instead of firing early.</summary>
    private float _startLevelSeenAt;

    /// <summary>Whether the level-start screen has been handled yet. After the grace period it runs exactly once per level.</summary>
    private bool _startInfoDone;

    /// <summary>Total value and number of valuables at level start.</summary>
    private LevelStats.Bucket _startTotals;

    /// <summary>Optional breakdown by cosmetics at level start.</summary>
    private LevelStats.CosmeticStats _startCosmetics;

    /// <summary>Unscaled end time of the level-start screen while it is still active.</summary>
    private float _startInfoUntil;

    /// <summary>Live level info is drawn while the player stays in the level before showing the summary.</summary>
    private bool _inLevel;

    /// <summary>Whether the running totals for the current level have been measured or received.</summary>
    private bool _levelInfoReady;

    /// <summary>How many extractions have been counted so the totals are only refreshed when the base count changed.</summary>
    private int _seenExtractions;
    /// <summary>Host revision already applied on a client, so the broadcast is only read on change.</summary>
    private int _seenClientRevision;

    /// <summary>All totals below mirror <see cref="LevelStats.Bucket"/>; measured on the host, received on a client.</summary>
    private LevelStats.Bucket _levelExtracted;
    private LevelStats.Bucket _levelRemaining;
    private LevelStats.Bucket _levelOrbs;
    private LevelStats.Bucket _levelOrbsExtracted;
    private float _levelTransferred;
    private LevelStats.CosmeticStats _levelCosmetics;
    /// <summary>Set on a client the host has no mod for, so the start screen can point the player at the host instead of printing zeros.</summary>
    private bool _startHostMissing;

    /// <summary>Whether the side-by-side explanation column is showing.</summary>
    private bool _explain;

    /// <summary>Grouped cause rows, rebuilt when a new level is displayed so OnGUI does not allocate a list every frame.</summary>
    private readonly List<(LevelStats.CauseRow Row, float Value)> _causeRows = new();

    /// <summary>The level whose damage causes are currently grouped in <see cref="_causeRows"/>.</summary>
    private LevelStats _causeRowsFor;

    private GUIStyle _box;
    private GUIStyle _title;
    private GUIStyle _subtitle;
    private GUIStyle _label;
    private GUIStyle _right;
    private GUIStyle _hint;
    private GUIStyle _big;
    private GUIStyle _explainStyle;
    private Texture2D _background;
    private bool _stylesReady;

    private void Update()
    {
        try
        {
            // Returns before UpdateState, so while dormant the toggle key does nothing and the
            // start screen cannot be armed.
            if (StatsSync.Dormant)
            {
                // The mod is switched off on this machine. Hide it and stop polling.
                _visible = false;
                _startInfoUntil = 0f;
                return;
            }
            UpdateState();
        }
        catch (System.Exception ex)
        {
            Errors.Report("Overlay Update", ex);
        }
    }

    private void UpdateState()
    {
        if (PluginConfig.ToggleKey.Value.IsDown())
        {
            // Binds the panel to the current level, so it stays open in this level but hides once
            // another one starts.
            _visible = !_visible;
            _shownIn = LevelGenerator.Instance;
        }
        else if (_visible && PluginConfig.ExplainKey.Value.IsDown())
        {
            _explain = !_explain;
        }

        var menu = SemiFunc.MenuLevel();
        // Leaving to the main menu mid-level ends that level; Finish ignores a level that has ended.
        if (menu)
        {
            LevelTracker.Finish(EndReason.Left);
        }

        var inLevel = SemiFunc.RunIsLevel();
        _inLevel = inLevel;
        var level = LevelGenerator.Instance;
        var levelReady = level != null && level.Generated;

        // New finished play: the summary appears on its own once, outside the level and outside the menu.
        if (_shownRevision != LevelStats.Revision && levelReady && !inLevel && !menu)
        {
            _shownRevision = LevelStats.Revision;
            if (PluginConfig.AutoShow.Value)
            {
                _visible = true;
                _shownIn = level;
            }
        }

        // Hides on the menu or on entering a level other than the one it was opened for; between
        // levels it stays open.
        if (_visible && (menu || (inLevel && level != _shownIn)))
        {
            _visible = false;
        }

        UpdateLevelStart(inLevel && levelReady, level);
    }

    /// <summary>Waits for the destination level to have its valuables instantiated before totals are measured.</summary>
    private void UpdateLevelStart(bool levelReady, LevelGenerator generator)
    {
        // Outside a ready level the start screen is cancelled. _startLevel is kept, so coming back
        // to the same generator instance does not restart the delay.
        if (!levelReady)
        {
            _startInfoUntil = 0f;
            _levelInfoReady = false;
            return;
        }

        // The current level is checked on our own clock. A new one (restart) starts the delay and lets the screen
        // show the new totals.
        if (generator != _startLevel)
        {
            _startLevel = generator;
            _startLevelSeenAt = Time.time;
            _startInfoDone = false;
            _levelInfoReady = false;
        }

        if (IsClient)
        {
            UpdateLevelStartClient();
            return;
        }

        // Wait out the grace period once per level, then measure and show the screen. The host measures from its own
        // tracker here and broadcasts the result to any client, so the client screen looks the same as the host's.
        if (!_startInfoDone && Time.time - _startLevelSeenAt >= LevelStartDelay)
        {
            _startInfoDone = true;
            // Measured only once per level instance: if the tracker has no totals yet,
            // _startInfoDone is still set, nothing is shown or sent, and no retry happens until a
            // new level instance.
            _levelInfoReady = LevelTracker.TryGetLevelTotals(out _startTotals);
            if (_levelInfoReady)
            {
                LevelTracker.TryGetCosmeticProgress(out _startCosmetics);
                // RefreshProgress also records the current extraction count, so the extraction
                // check below does not fire again in the same frame.
                RefreshProgress();
            }

            // The host measures for itself, so it never shows the host-missing text.
            _startHostMissing = false;
            if (_levelInfoReady && PluginConfig.LevelStartInfo.Value)
            {
                _startInfoUntil = Time.time + PluginConfig.LevelStartSeconds.Value;
            }
            SendProgressToClients();
        }

        // In multiplayer the host refreshes on every extraction even with live updates switched
        // off locally, so clients are not held to the start-of-level numbers.
        if (_levelInfoReady && LevelTracker.ExtractionCount != _seenExtractions
            && (PluginConfig.UpdateAfterExtraction.Value || SemiFunc.IsMultiplayer()))
        {
            // Every extraction is refreshed and sent, so clients stay in step with the host.
            RefreshProgress();
            SendProgressToClients();
        }
    }

    /// <summary>
    /// On a client there is no measuring to do. The host measures and broadcasts it, so the screen waits on the same
    /// delay as the host instead of firing early.
    /// </summary>
    private void UpdateLevelStartClient()
    {
        // Read once at the top, so both the first display and the later updates use the same
        // snapshot this frame.
        var haveHost = StatsSync.TryGetClientProgress(out var p);

        // Until the host's data or the news that the host lacks the mod arrives, _startInfoDone
        // stays false and this is retried every frame. A late arrival still gets the full
        // configured display time from that moment.
        if (!_startInfoDone)
        {
            if (Time.time - _startLevelSeenAt < LevelStartDelay)
            {
                return;
            }

            // The delay has elapsed. Show the host's measurement if it has arrived. If the host has no mod, say so
            // instead of holding the screen blank.
            if (haveHost)
            {
                _startInfoDone = true;
                _startHostMissing = false;
                ApplyProgress(p);
            }
            else if (StatsSync.HostLacksMod)
            {
                _startInfoDone = true;
                _startHostMissing = true;
            }

            if (_startInfoDone && PluginConfig.LevelStartInfo.Value)
            {
                _startInfoUntil = Time.time + PluginConfig.LevelStartSeconds.Value;
            }
            return;
        }

        // Replace the shown totals with every later update, for instance after someone extracts.
        if (haveHost && p.Revision != _seenClientRevision)
        {
            _startHostMissing = false;
            ApplyProgress(p);
        }
    }

    private void ApplyProgress(StatsSync.LevelProgress p)
    {
        _seenClientRevision = p.Revision;
        _startTotals = p.StartTotals;
        _startCosmetics = p.StartCosmetics;
        _levelExtracted = p.Extracted;
        _levelRemaining = p.Remaining;
        _levelOrbs = p.Orbs;
        _levelOrbsExtracted = p.OrbsExtracted;
        _levelTransferred = p.Transferred;
        _levelCosmetics = p.Cosmetics;
        _levelInfoReady = true;
    }

    /// <summary>
    /// Sends the whole progress record to every other machine, but only from the host and only once it has actually
    /// measured one, so clients are never sent zeros.
    /// </summary>
    private void SendProgressToClients()
    {
        // Multiplayer and master client together mean this machine is the host; single player and
        // clients send nothing.
        if (!_levelInfoReady || !SemiFunc.IsMultiplayer() || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        StatsSync.SendProgress(new StatsSync.LevelProgress
        {
            StartTotals = _startTotals,
            Extracted = _levelExtracted,
            Remaining = _levelRemaining,
            Orbs = _levelOrbs,
            OrbsExtracted = _levelOrbsExtracted,
            Transferred = _levelTransferred,
            StartCosmetics = _startCosmetics,
            Cosmetics = _levelCosmetics,
        });
    }

    /// <summary>Updates extracted and remaining totals through the level tracker, if its internal state is usable.</summary>
    private void RefreshProgress()
    {
        _seenExtractions = LevelTracker.ExtractionCount;
        // On failure the info is marked not ready, which also stops later extraction refreshes and
        // broadcasts until a new level instance resets the measurement.
        if (!LevelTracker.TryGetProgress(out _levelExtracted, out _levelRemaining))
        {
            _levelInfoReady = false;
        }
        LevelTracker.TryGetCosmeticProgress(out _levelCosmetics);
        LevelTracker.TryGetOrbProgress(out _levelOrbs, out _levelOrbsExtracted);
        _levelTransferred = LevelTracker.TransferredExtracted;
    }

    private void OnGUI()
    {
        // Decide what this frame is for before drawing. The GUI matrix and color are restored in finally, also when
        // an exception leaves early.
        var levelReady = Time.time < _startInfoUntil;
        if (!_visible && !levelReady)
        {
            return;
        }

        var previousMatrix = GUI.matrix;
        var previousColor = GUI.color;
        try
        {
            EnsureStyles();
            // Maps design units to pixels. At 1440 pixels high with a configured scale of 1 this
            // is 1440 / 1080 = 1.333, so a 470-unit panel is about 627 pixels wide.
            var scale = Screen.height / DesignHeight * PluginConfig.Scale.Value;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1));

            // The drawing surface is in design units, so at 2560 × 1440 and scale 1.333 it is 1920
            // × 1080, and all positions below can assume that space.
            var surface = new Rect(0, 0, Screen.width / scale, Screen.height / scale);

            if (levelReady)
            {
                DrawLevelStart(surface.width);
            }

            if (_visible)
            {
                DrawSummaryPanel(surface.height);
            }
        }
        catch (ExitGUIException)
        {
            throw;
        }
        catch (System.Exception ex)
        {
            // A GUI failure must never take the whole game down with it. Report it, hide the panel, and leave the pass.
            Errors.Report("Overlay OnGUI", ex);
            _visible = false;
            _startInfoUntil = 0f;
            // ExitGUI throws ExitGUIException, which leaves this pass even with Begin/End layout
            // calls still open; the finally block still runs and restores the matrix and color.
            GUIUtility.ExitGUI();
        }
        finally
        {
            // GUI.matrix and GUI.color are global to every OnGUI in the game, so both go back to
            // what they were on entry, also after an early exit.
            GUI.color = previousColor;
            GUI.matrix = previousMatrix;
        }
    }

    /// <summary>Short overlay with the value measured when the destination-level loaded, shown for a few seconds.</summary>
    private void DrawLevelStart(float screenWidth)
    {
        // Fade out over the last second so the screen disappears cleanly instead of just cutting off.
        var remaining = _startInfoUntil - Time.time;
        // Alpha is the time left divided by the fade length, clamped to 0–1: with 0.4 s left it is
        // 0.4, and anything over 1 s draws fully opaque.
        GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(remaining / FadeSeconds));

        // A 520-unit area centred across the surface, 90 units from the top; on a 1920-wide
        // surface it starts at x = 700.
        GUILayout.BeginArea(new Rect((screenWidth - 520f) / 2f, 90f, 520f, 200f));
        GUILayout.BeginVertical(_box);

        // The host measures the level, so a client running ItemStats by itself has nothing to show. Say why instead
        // of leaving the screen blank or printing zeros as though nothing were there.
        if (_startHostMissing)
        {
            GUILayout.Label("ItemStats", _subtitle);
            GUILayout.Label(HostMissingText, _label);
            GUILayout.EndVertical();
            GUILayout.EndArea();
            GUI.color = Color.white;
            return;
        }

        GUILayout.Label(Tr.T(TextId.ValuablesInLevel), _subtitle);
        GUILayout.Label($"{Tr.Pieces(_startTotals.Count)}   ·   <color=#7ee07e>{Tr.Money(_startTotals.Value)}</color>", _big);
        if (_startCosmetics.Total > 0)
        {
            GUILayout.Label($"+ {Tr.T(TextId.CosmeticBoxes)}: {_startCosmetics.Total}", _subtitle);
        }
        GUILayout.EndVertical();

        GUILayout.EndArea();
        GUI.color = Color.white;
    }

    /// <summary>The box itself, anchored to the left edge and centered vertically.</summary>
    private void DrawSummaryPanel(float screenHeight)
    {
        // The explanation column is a fixed width, so the box is widened by it instead of each wrapped line making
        // it narrower.
        var panelWidth = _explain ? PanelWidth + ExplainWidth : PanelWidth;
        GUILayout.BeginArea(new Rect(Margin, 0f, panelWidth, screenHeight));
        // Flexible space above and below inside a full-height area centres the box vertically.
        GUILayout.FlexibleSpace();
        GUILayout.BeginVertical(_box);
        // Null until any level has finished; the in-level view takes priority over it.
        var stats = LevelStats.Last;
        if (_inLevel)
        {
            DrawLevelInfo();
        }
        else if (stats == null)
        {
            DrawEmpty();
        }
        else
        {
            DrawStats(stats);
        }
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        GUILayout.EndArea();
    }

    /// <summary>
    /// Running info while still in the level, in place of the summary that only comes up after the level. Without
    /// this the box just sits up empty until extraction.
    /// </summary>
    private void DrawLevelInfo()
    {
        GUILayout.Label(Tr.T(TextId.ValuablesInLevel), _title);

        if (!_levelInfoReady)
        {
            if (IsClient && StatsSync.HostLacksMod)
            {
                GUILayout.Label(HostMissingText, _label);
            }
            // Name the host's version so the cause is visible.
            else if (IsClient && StatsSync.IncompatibleHost != null)
            {
                GUILayout.Label(IncompatibleHostText, _label);
            }
            else
            {
                GUILayout.Label(Tr.T(TextId.NoDataYet), _label);
                // A host that does not send progress runs an older version, and the version it
                // reports is named.
                if (IsClient && !StatsSync.HostSendsProgress)
                {
                    GUILayout.Label(Tr.T(TextId.HostOlderVersion, StatsSync.HostModVersion), _subtitle);
                }
                else if (IsClient)
                {
                    GUILayout.Label(Tr.T(TextId.WaitingForHost), _subtitle);
                }
            }
            DrawHint(false);
            return;
        }

        var updates = PluginConfig.UpdateAfterExtraction.Value;
        GUILayout.Label(updates ? Tr.T(TextId.UpdatedAfterExtraction) : Tr.T(TextId.StateAtStart), _subtitle);

        GUILayout.Space(8);
        Row($"<b>{Tr.T(TextId.AtStart)}</b>", _startTotals.Count, _startTotals.Value, true, TextId.ExplAtStart);
        // Orb value joins the total only in the live mode, where it is kept up to date.
        if (updates && _levelOrbs.Count > 0)
        {
            OrbRow(_levelOrbs, TextId.ExplMonsterOrbs);
            TotalRow(_startTotals, _levelOrbs, 0f, TextId.ExplTotalWithOrbs);
        }

        if (updates)
        {
            Row($"<color=#7ee07e>{Tr.T(TextId.Extracted)}</color>", _levelExtracted.Count, _levelExtracted.Value, false, TextId.ExplExtracted);
            if (_levelOrbsExtracted.Count > 0)
            {
                OrbRow(_levelOrbsExtracted);
            }
            if (_levelTransferred > 0f)
            {
                TransferredRow(_levelTransferred, TextId.ExplTransferred);
            }
            if (_levelOrbsExtracted.Count > 0 || _levelTransferred > 0f)
            {
                TotalRow(_levelExtracted, _levelOrbsExtracted, _levelTransferred, TextId.ExplTotalExtracted);
            }
            Row($"<color=#ffd35c>{Tr.T(TextId.LeftInLevel)}</color>", _levelRemaining.Count, _levelRemaining.Value, false, TextId.ExplLeftInLevel);
        }

        if (_startCosmetics.Total > 0)
        {
            GUILayout.Space(10);
            Row($"<b>{Tr.T(TextId.CosmeticBoxes)}</b>", _startCosmetics.Total, null, false, TextId.ExplCosmetic);
            if (updates)
            {
                Row($"   <color=#7ee07e>{Tr.T(TextId.Extracted)}</color>", _levelCosmetics.Extracted, null);
            }
        }

        DrawHint(true);
    }

    private void DrawEmpty()
    {
        GUILayout.Label("ItemStats", _title);
        if (IsClient && StatsSync.HostLacksMod)
        {
            GUILayout.Label(HostMissingText, _label);
            DrawHint(false);
            return;
        }
        GUILayout.Label(Tr.T(TextId.NoStatsYet), _label);
        // An incompatible host says so here too, on the screen that otherwise just looks empty.
        if (StatsSync.IncompatibleHost != null)
        {
            GUILayout.Label(IncompatibleHostText, _subtitle);
        }
        DrawHint(false);
    }

    /// <summary>Why the screen is empty on a machine running ItemStats while the host does not.</summary>
    private static string HostMissingText
        => $"<color=#ff6b6b>{Tr.T(TextId.HostMissing)}</color>";

    /// <summary>Why the stats are empty or missing when this machine and the host run different ItemStats versions.</summary>
    private static string IncompatibleHostText
        => $"<color=#ff6b6b>{Tr.T(TextId.HostIncompatible, StatsSync.IncompatibleHost)}</color>";

    private static bool IsClient => SemiFunc.IsMultiplayer() && !SemiFunc.IsMasterClientOrSingleplayer();

    private void DrawStats(LevelStats s)
    {
        GUILayout.Label(Tr.T(TextId.LevelStatistics), _title);

        var reason = Tr.Reason(s.Reason);
        GUILayout.Label(s.Reason == EndReason.LevelFailed ? $"<color=#ff6b6b>{reason}</color>" : reason, _subtitle);

        GUILayout.Space(8);
        Row($"<b>{Tr.T(TextId.TotalInLevel)}</b>", s.Total.Count, s.Total.Value, true, TextId.ExplTotalInLevel);
        // The orb lines are only shown when there is something to add.
        if (s.Orbs.Count > 0)
        {
            OrbRow(s.Orbs, TextId.ExplMonsterOrbs);
            TotalRow(s.Total, s.Orbs, 0f, TextId.ExplTotalWithOrbs);
        }
        Row($"<color=#7ee07e>{Tr.T(TextId.Extracted)}</color>", s.Extracted.Count, s.Extracted.Value, false, TextId.ExplExtracted);
        if (s.OrbsExtracted.Count > 0)
        {
            OrbRow(s.OrbsExtracted);
        }
        if (s.Transferred > 0f)
        {
            TransferredRow(s.Transferred, TextId.ExplTransferred);
        }
        // The total of what came out, with every part named. The colored rows above add up to exactly this.
        if (s.OrbsExtracted.Count > 0 || s.Transferred > 0f)
        {
            TotalRow(s.Extracted, s.OrbsExtracted, s.Transferred, TextId.ExplTotalExtracted);
        }
        Row($"<color=#ff6b6b>{Tr.T(TextId.Destroyed)}</color>", s.Destroyed.Count, s.Destroyed.Value, false, TextId.ExplDestroyed);
        Row($"<color=#ffd35c>{Tr.T(TextId.FoundNotExtracted)}</color>", s.FoundLeft.Count, s.FoundLeft.Value, false, TextId.ExplFoundNotExtracted);
        if (s.InBox.Count > 0)
        {
            Row($"<color=#808080>   {Tr.T(TextId.OfWhichInBox)}</color>", s.InBox.Count, s.InBox.Value, false, TextId.ExplInBox);
        }
        Row($"<color=#a0a0a0>{Tr.T(TextId.NotFound)}</color>", s.NotFound.Count, s.NotFound.Value, false, TextId.ExplNotFound);
        // Shown only as a note under the row it belongs to, so "not found" can be told from "never seen".
        if (s.NotFoundSeen > 0)
        {
            Row($"<color=#808080>   {Tr.T(TextId.OfWhichSeen)}</color>", s.NotFoundSeen, null, false, TextId.ExplSeen);
        }

        GUILayout.Space(10);
        // Negated so the damage shows as a red loss.
        Row($"<b>{Tr.T(TextId.Damaged)}</b>", s.Damaged.Count, -s.Damaged.Value, true, TextId.ExplDamaged);
        if (PluginConfig.ShowDamageCauses.Value)
        {
            DrawDamageCauses(s);
        }
        if (s.Healed > 0f)
        {
            Row($"   {Tr.T(TextId.Restored)}", null, s.Healed, false, TextId.ExplRestored);
        }
        DrawCosmetics(s.Cosmetics);
        if (PluginConfig.ShowPlayers.Value && s.Players.Count > 0)
        {
            DrawPlayers(s);
        }
        if (s.Bonus.Count > 0)
        {
            GUILayout.Space(6);
            Row($"<color=#808080>{Tr.T(TextId.BonusNotCounted)}</color>", s.Bonus.Count, s.Bonus.Value, false, TextId.ExplBonus);
        }
        DrawHint(true);
    }

    /// <summary>
    /// Own lines under the damaged total for what caused it, kept by cause and sorted by value. All damage from
    /// players going down is added up into a single line.
    /// </summary>
    private void DrawDamageCauses(LevelStats s)
    {
        // IMGUI runs this every frame, and re-sorting the list per frame allocated constantly. The level only
        // changes now and then, so the ordering is built once and reused until that changes.
        if (_causeRowsFor != s)
        {
            // Cleared first and set again only after sorting, so an exception part way through
            // forces a full rebuild next frame instead of reusing a half-built list.
            _causeRowsFor = null;
            _causeRows.Clear();
            var playersDowned = 0f;
            foreach (var c in s.DamageByCause)
            {
                // One bucket, however many players went down. Split per player it reads as several separate causes.
                if (c.Kind == CauseKind.PlayersDowned)
                {
                    playersDowned += c.Value;
                }
                else
                {
                    _causeRows.Add((c, c.Value));
                }
            }

            if (playersDowned > 0f)
            {
                // A null row stands for the combined players-downed bucket and is drawn with the
                // players label below.
                _causeRows.Add((null, playersDowned));
            }

            // Descending by value, so the largest cause comes first; ties keep no set order.
            _causeRows.Sort((a, b) => b.Value.CompareTo(a.Value));
            _causeRowsFor = s;
        }

        foreach (var (c, value) in _causeRows)
        {
            // Cause values are negated as well, so each line reads as a loss under the damaged
            // total.
            Row($"   {(c != null ? Tr.Cause(c) : Tr.T(TextId.Players))}", null, -value);
        }
    }

    /// <summary>
    /// Cosmetic boxes, counted by number, with a line per status that is not empty.
    /// </summary>
    private void DrawCosmetics(LevelStats.CosmeticStats c)
    {
        // Nothing is drawn when the level had no cosmetic boxes, not even the spacing.
        if (c.Total == 0)
        {
            return;
        }

        GUILayout.Space(10);
        Row($"<b>{Tr.T(TextId.CosmeticBoxes)}</b>", c.Total, null, false, TextId.ExplCosmetic);
        if (c.Extracted > 0)
        {
            Row($"   <color=#7ee07e>{Tr.T(TextId.Extracted)}</color>", c.Extracted, null);
        }
        if (c.Destroyed > 0)
        {
            Row($"   <color=#ff6b6b>{Tr.T(TextId.Destroyed)}</color>", c.Destroyed, null);
        }
        if (c.FoundLeft > 0)
        {
            Row($"   <color=#ffd35c>{Tr.T(TextId.FoundNotExtracted)}</color>", c.FoundLeft, null);
        }
        if (c.NotFound > 0)
        {
            Row($"   <color=#a0a0a0>{Tr.T(TextId.NotFound)}</color>", c.NotFound, null);
        }
    }

    /// <summary>
    /// Who found, extracted and damaged what, shown after the level as a grid with one line per player.
    /// </summary>
    private void DrawPlayers(LevelStats s)
    {
        GUILayout.Space(10);
        GUILayout.BeginHorizontal();
        // The player grid uses 140 + 60 + 110 + 110 = 420 units, which fits inside the 434-unit
        // box interior.
        GUILayout.Label($"<b>{Tr.T(TextId.ColumnPlayer)}</b>", _label, GUILayout.Width(140));
        GUILayout.Label($"<b>{Tr.T(TextId.ColumnFound)}</b>", _right, GUILayout.Width(ColCount));
        GUILayout.Label($"<b>{Tr.T(TextId.ColumnExtracted)}</b>", _right, GUILayout.Width(110));
        GUILayout.Label($"<b>{Tr.T(TextId.ColumnDamaged)}</b>", _right, GUILayout.Width(110));
        ExplainCell(TextId.ExplPlayers);
        GUILayout.EndHorizontal();

        foreach (var p in s.Players)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(p.Name, _label, GUILayout.Width(140));
            GUILayout.Label(p.Found.ToString(), _right, GUILayout.Width(ColCount));
            GUILayout.Label(Money(p.Extracted), _right, GUILayout.Width(110));
            // A dash instead of a zero amount for a player who damaged nothing.
            GUILayout.Label(p.Damage > 0f ? Money(-p.Damage) : "–", _right, GUILayout.Width(110));
            GUILayout.EndHorizontal();
        }

        if (s.ExtractedUnassigned > 0f)
        {
            Row($"<color=#808080>   {Tr.T(TextId.ExtractedNoCarrier)}</color>", null, s.ExtractedUnassigned, false, TextId.ExplNoCarrier);
        }
    }

    /// <summary>The monster orbs are a value the valuables do not carry, so they are their own line.</summary>
    private void OrbRow(LevelStats.Bucket orbs, TextId? explain = null)
    {
        Row($"<color=#c9a0ff>+ {Tr.T(TextId.MonsterOrbs)}</color>", orbs.Count, orbs.Value, false, explain);
    }

    /// <summary>Value moved at a transfer point, shown as its own line.</summary>
    private void TransferredRow(float value, TextId? explain = null)
    {
        Row($"<color=#c9a0ff>+ {Tr.T(TextId.Transferred)}</color>", null, value, false, explain);
    }

    /// <summary>The valuables, the orb value and any transferred value added up.</summary>
    private void TotalRow(LevelStats.Bucket items, LevelStats.Bucket orbs, float transferred = 0f, TextId? explain = null)
    {
        // Counts and values both add up: 12 pieces worth 3000 plus 2 orbs worth 500 plus 250
        // transferred gives 14 pieces and 3750.
        Row($"<b>= {Tr.T(TextId.TotalWithOrbs)}</b>", items.Count + orbs.Count, items.Value + orbs.Value + transferred, true, explain);
    }

    /// <summary>Adds a cell to an explanation column when explanations are switched on and the row has one.</summary>
    private void ExplainCell(TextId? id)
    {
        if (_explain && id != null)
        {
            GUILayout.Label(Tr.T(id.Value), _explainStyle, GUILayout.Width(ExplainWidth));
        }
    }

    private void DrawHint(bool canExplain = false)
    {
        GUILayout.Space(10);
        var hint = $"{PluginConfig.ToggleKey.Value} – {Tr.T(TextId.HideShow)}";
        if (canExplain)
        {
            hint += $"   ·   {PluginConfig.ExplainKey.Value} – {Tr.T(TextId.Explanations)}";
        }
        GUILayout.Label(hint, _hint);
    }

    /// <summary>
    /// One row. The name, count and value columns always have the same width so they line up, and the explanation
    /// cell follows only while explanations are switched on.
    /// </summary>
    private void Row(string name, int? count, float? value, bool bold = false, TextId? explain = null)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(name, _label, GUILayout.Width(ColName));
        // A null count or value leaves an empty cell of the same width, so the columns still line
        // up.
        GUILayout.Label(count is int c ? Tr.Pieces(c) : "", _right, GUILayout.Width(ColCount));

        var text = value is float f ? Money(f) : "";
        GUILayout.Label(bold ? $"<b>{text}</b>" : text, _right, GUILayout.Width(ColValue));

        ExplainCell(explain);
        GUILayout.EndHorizontal();
    }

    private static string Money(float value)
    {
        var text = Tr.Money(value);
        // Negative amounts get a red color and a leading minus sign.
        return value < 0f ? $"<color=#ff8a8a>−{text}</color>" : text;
    }

    private void EnsureStyles()
    {
        // Styles are built lazily because GUI.skin can only be read inside OnGUI.
        if (_stylesReady)
        {
            return;
        }

        if (_background == null)
        {
            // A 1 × 1 texture is stretched as the box background; an alpha of 0.85 keeps the game
            // faintly visible behind it.
            _background = new Texture2D(1, 1);
            _background.SetPixel(0, 0, new Color(0.05f, 0.05f, 0.07f, 0.85f));
            _background.Apply();
        }

        _box = new GUIStyle(GUI.skin.box)
        {
            padding = new RectOffset(18, 18, 14, 14),
            normal = { background = _background },
        };
        _label = new GUIStyle(GUI.skin.label) { fontSize = 18, richText = true, wordWrap = false, normal = { textColor = new Color(0.92f, 0.92f, 0.92f) } };
        _right = new GUIStyle(_label) { alignment = TextAnchor.UpperRight };
        _title = new GUIStyle(_label) { fontSize = 26, fontStyle = FontStyle.Bold };
        _subtitle = new GUIStyle(_label) { fontSize = 16, alignment = TextAnchor.UpperLeft, normal = { textColor = new Color(0.65f, 0.65f, 0.65f) } };
        _hint = new GUIStyle(_label) { fontSize = 14, normal = { textColor = new Color(0.5f, 0.5f, 0.5f) } };
        _big = new GUIStyle(_label) { fontSize = 30, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _explainStyle = new GUIStyle(_label)
        {
            fontSize = 14,
            wordWrap = true,
            padding = new RectOffset(20, 0, 3, 4),
            normal = { textColor = new Color(0.6f, 0.68f, 0.78f) },
        };
        _stylesReady = true;
    }

    private void OnDestroy()
    {
        if (_background != null)
        {
            // A texture created in code is a Unity object and is released only through Destroy.
            Destroy(_background);
        }
    }
}
