/*
 * Collects per-level statistics about valuables, cosmetic boxes, value loss and players, on the
 * host or in singleplayer, keyed by Unity instance ids in static dictionaries. Game hooks call the
 * On* methods as items spawn, get grabbed, lose value, are healed, absorbed into boxes, extracted
 * or destroyed. Each call moves an item record between fates or adds to damage totals, which
 * ResolveCause attributes to a cause. Register and RegisterCosmetic first call EnsureCurrentLevel,
 * which wipes everything once LevelGenerator.Instance changes, so data survives into the shop and
 * lobby until the next level registers its first object. The TryGet* methods feed live progress,
 * while Finish builds one LevelStats per level, logs it, publishes it and sends it to clients.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace ItemStats.Tracking;

/// <summary>
/// Tracker přepočtených hodnot a statistik pro aktuální level.
/// Pole je resetováno při každé změně levelu.
/// </summary>
internal static class LevelTracker
{
    /// <summary>Horní odhad zpoždění co "ubylo hodnoty" → příčina poškození (čip, otlučení, rozbití).</summary>
    private const float PendingCauseSeconds = 0.5f;

    /// <summary>Pád v tomto okně od posledního dotyku nepřítele připisujeme nepříteli.</summary>
    private const float MonsterDropSeconds = 3f;

    /// <summary>Okno, ve kterém se pád připisuje nedávnému zásahu nebo puštění.</summary>
    private const float KnockbackSeconds = 3f;

    /// <summary>Posun oproti původnímu cíli, který kvótu navýšil nad náš rozsah (zjištěno z logů).</summary>
    private static float _haulGoalOffset;

    /// <summary>
    /// The level whose data the dictionaries hold; compared with LevelGenerator.Instance both to
    /// detect a new level and to stop the TryGet methods from reporting a previous level's data.
    /// </summary>
    private static LevelGenerator _level;

    /// <summary>
    /// Set by Finish after publishing so later end events of the same level do nothing; only Reset
    /// clears it.
    /// </summary>
    private static bool _finished;

    /// <summary>
    /// Cleared to null by Reset along with the rest of the per-level state.
    /// </summary>
    internal static DamageCause? CurrentBreakCause;

    /// <summary>
    /// Moves a tracked valuable that is still in the level into a box, remembering the box by
    /// instance id and the item's value at that moment; items already boxed, extracted or destroyed
    /// are ignored.
    /// </summary>
    public static void OnAbsorbed(ValuableObject valuable, ItemValuableBox box)
    {
        var record = Get(valuable);
        if (record == null || box == null || record.Fate != ItemFate.InLevel)
        {
            return;
        }

        record.Fate = ItemFate.InBox;
        record.BoxId = box.GetInstanceID();
        // Clamped at zero so a negative current value never lowers box totals.
        record.BoxValue = Mathf.Max(valuable.dollarValueCurrent, 0f);

        if (EventsOn)
        {
            LogEvent(valuable, $"absorbed by a box for ${record.BoxValue:N0}");
        }
    }

    /// <summary>Hodnota vyndaných krabic, která do nich přišla z dřívějších levelů.</summary>
    public static float TransferredExtracted { get; private set; }

    /// <summary>
    /// Linear scan over all records; an item belongs to a box only while its fate is InBox and
    /// BoxId matches, so extracted or destroyed contents drop out automatically.
    /// </summary>
    private static List<ItemRecord> BoxContents(ItemValuableBox box)
    {
        int id = box.GetInstanceID();
        return Items.Values.Where(i => i.Fate == ItemFate.InBox && i.BoxId == id).ToList();
    }

    /// <summary>
    /// Splits the box's ExtractionValue between contents seen entering it and value carried in from
    /// earlier levels. Example: contents worth 300 and 200 give own 500; ExtractionValue 650 gives
    /// transferred 150 and fraction (650-150)/500 = 1, so each item keeps its BoxValue;
    /// ExtractionValue 400 gives transferred 0 and fraction 0.8, so the items are credited 240 and
    /// 160.
    /// </summary>
    public static void OnBoxExtracted(ItemValuableBox box)
    {
        if (!Active || box == null)
        {
            return;
        }

        var contents = BoxContents(box);
        float own = contents.Sum(i => i.BoxValue);

        // Jen to, co jsme do boxu neviděli vejít. Maličkost pod $1 je zaokrouhlení.
        float transferred = Mathf.Max(0f, box.ExtractionValue - own);
        if (transferred < 1f)
        {
            transferred = 0f;
        }

        // An empty box with nothing carried over is not counted as an extraction.
        if (contents.Count == 0 && transferred == 0f)
        {
            return;
        }

        // Capped at 1 so no item is credited more than its box value; with no own contents the
        // fraction is unused because the loop has nothing to visit.
        float fraction = own > 0f ? Mathf.Min(1f, (box.ExtractionValue - transferred) / own) : 0f;
        foreach (var item in contents)
        {
            item.Fate = ItemFate.Extracted;
            item.ExtractedValue = item.BoxValue * fraction;
        }

        TransferredExtracted += transferred;
        // One increment per box, however many items it held.
        ExtractionCount++;

        if (EventsOn)
        {
            Plugin.Log.LogInfo($"[event] box extracted for ${box.ExtractionValue:N0} ({contents.Count} valuables" + (transferred > 0f ? $", carried over from earlier ${transferred:N0})" : ")"));
        }
    }

    /// <summary>
    /// Every item in the box is lost at its BoxValue and marked Destroyed; the cause is resolved
    /// once, with the box's own instance id and grab object, so pending hits and holders recorded
    /// against the box apply to all contents.
    /// </summary>
    public static void OnBoxExploded(ItemValuableBox box)
    {
        if (!Active || box == null)
        {
            return;
        }

        var contents = BoxContents(box);
        if (contents.Count == 0)
        {
            return;
        }

        var cause = ResolveCause(box.GetInstanceID(), box.GetComponent<PhysGrabObject>(), out var source);
        foreach (var item in contents)
        {
            AddLoss(item, item.BoxValue, cause);
            item.Fate = ItemFate.Destroyed;
        }

        if (EventsOn)
        {
            Plugin.Log.LogInfo($"[event] box exploded, lost {contents.Count} valuables worth " +
                $"${contents.Sum(i => i.BoxValue):N0} ({Describe(cause)} [{source}])");
        }
    }

    /// <summary>
    /// Returns null outside an active level or for an unregistered cosmetic, which turns the
    /// cosmetic On* handlers into no-ops.
    /// </summary>
    private static CosmeticRecord GetCosmetic(CosmeticWorldObject cosmetic)
    {
        if (!Active || cosmetic == null)
        {
            return null;
        }

        Cosmetics.TryGetValue(cosmetic.GetInstanceID(), out var record);
        return record;
    }

    /// <summary>
    /// Registers a cosmetic once per instance id; EnsureCurrentLevel runs first so the first
    /// registration in a new level clears the previous level's data before adding.
    /// </summary>
    public static void RegisterCosmetic(CosmeticWorldObject cosmetic)
    {
        if (!Active || cosmetic == null)
        {
            return;
        }

        EnsureCurrentLevel();
        int id = cosmetic.GetInstanceID();
        if (Cosmetics.ContainsKey(id))
        {
            return;
        }

        Cosmetics.Add(id, new CosmeticRecord { Rarity = cosmetic.rarity.ToString() });
        if (EventsOn)
        {
            Plugin.Log.LogInfo($"[event] cosmetic box in the level ({cosmetic.rarity})");
        }
    }

    /// <summary>
    /// Only the first grab matters; Found stays true even after the box is extracted or destroyed.
    /// </summary>
    public static void OnCosmeticGrab(CosmeticWorldObject cosmetic)
    {
        var record = GetCosmetic(cosmetic);
        if (record == null || record.Found)
        {
            return;
        }

        record.Found = true;
        if (EventsOn)
        {
            Plugin.Log.LogInfo($"[event] cosmetic box ({record.Rarity}) picked up for the first time");
        }
    }

    /// <summary>
    /// The fate guard counts a cosmetic as extracted at most once and never after it was destroyed;
    /// it shares ExtractionCount with valuables.
    /// </summary>
    public static void OnCosmeticExtracted(CosmeticWorldObject cosmetic)
    {
        var record = GetCosmetic(cosmetic);
        if (record == null || record.Fate != ItemFate.InLevel)
        {
            return;
        }

        record.Fate = ItemFate.Extracted;
        ExtractionCount++;
        if (EventsOn)
        {
            Plugin.Log.LogInfo($"[event] cosmetic box ({record.Rarity}) extracted");
        }
    }

    public static void OnCosmeticDestroyed(CosmeticWorldObject cosmetic)
    {
        var record = GetCosmetic(cosmetic);
        if (record == null || record.Fate != ItemFate.InLevel)
        {
            return;
        }

        record.Fate = ItemFate.Destroyed;
        if (EventsOn)
        {
            Plugin.Log.LogInfo($"[event] cosmetic box ({record.Rarity}) destroyed");
        }
    }

    /// <summary>
    /// Cosmetics still InLevel are split by whether anyone ever grabbed them.
    /// </summary>
    private static LevelStats.CosmeticStats BuildCosmeticStats()
    {
        var all = Cosmetics.Values.ToList();
        return new LevelStats.CosmeticStats
        {
            Total = all.Count,
            Extracted = all.Count(c => c.Fate == ItemFate.Extracted),
            Destroyed = all.Count(c => c.Fate == ItemFate.Destroyed),
            FoundLeft = all.Count(c => c.Fate == ItemFate.InLevel && c.Found),
            NotFound = all.Count(c => c.Fate == ItemFate.InLevel && !c.Found),
        };
    }

    /// <summary>Stav kosmetických boxů aktuálního levelu.</summary>
    public static bool TryGetCosmeticProgress(out LevelStats.CosmeticStats stats)
    {
        // Returns false outside an active level or when the stored level is not the running one,
        // so callers never show stale numbers from a finished level.
        stats = default;
        if (!Active || _level == null || _level != LevelGenerator.Instance)
        {
            return false;
        }

        stats = BuildCosmeticStats();
        return true;
    }

    /// <summary>Stats se vedou jen v levelu pro hostitele nebo singleplayeru; shop a lobby se ignorují.</summary>
    internal static bool Active => SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.RunIsLevel();

    // Bonusové předměty (dollarValueOverride != 0) se nepočítají.
    public static void Register(ValuableObject valuable)
    {
        if (!Active)
        {
            return;
        }

        // Runs before the lookup so the first valuable of a new level clears the old level's
        // dictionaries before it is added.
        EnsureCurrentLevel();

        int id = valuable.GetInstanceID();
        // Repeat registrations are ignored, so OriginalValue and the bonus and orb flags come from
        // the first call.
        if (Items.ContainsKey(id))
        {
            return;
        }

        // Bonus status comes from a non-zero dollarValueOverride and orb status from an
        // EnemyValuable component on the object, a parent or a child.
        var record = new ItemRecord
        {
            Valuable = valuable,
            InstanceId = id,
            Name = CleanName(valuable.name),
            OriginalValue = valuable.dollarValueOriginal,
            IsBonus = valuable.dollarValueOverride != 0,
            IsOrb = IsEnemyOrb(valuable),
        };
        Items.Add(id, record);

        // Bonus items are still stored, so BuildStats can report them in the Bonus bucket and
        // LogStats adds their OriginalValue to its haul-goal sum.
        if (record.IsBonus)
        {
            Plugin.Log.LogDebug($"Bonus item (not counted): {record.Name} ${record.OriginalValue:N0}");
        }
        else if (record.IsOrb && EventsOn)
        {
            LogEvent(valuable, $"monster orb ${record.OriginalValue:N0} (tracked separately)");
        }
    }

    /// <summary>Monster orb (předmět s EnemyValuable) – vede se zvlášť.</summary>
    private static bool IsEnemyOrb(ValuableObject valuable)
    {
        // Checks the object itself, then its parents, then its children; any match marks it as an
        // orb.
        return valuable.GetComponent<EnemyValuable>() != null
            || valuable.GetComponentInParent<EnemyValuable>() != null
            || valuable.GetComponentInChildren<EnemyValuable>() != null;
    }

    /// <summary>
    /// True only in an active level for a valuable registered since the last reset.
    /// </summary>
    public static bool IsTracked(ValuableObject valuable) => Get(valuable) != null;

    private static ItemRecord Get(ValuableObject valuable)
    {
        // Every value handler goes through here, so all of them do nothing on clients, in the shop
        // or lobby, and for unregistered objects.
        if (!Active || valuable == null)
        {
            return null;
        }

        Items.TryGetValue(valuable.GetInstanceID(), out var record);
        return record;
    }

    /// <summary>Plugin dál běží po levelu (shop, lobby) – až hra spustí nový level, sbírku zahodíme, ne před ním.</summary>
    private static void EnsureCurrentLevel()
    {
        if (_level == LevelGenerator.Instance)
        {
            return;
        }

        // Reset sets _level to null, so the new instance must be stored afterwards; swapping these
        // two lines would leave _level null and reset on every call.
        Reset();
        _level = LevelGenerator.Instance;
        Plugin.Log.LogDebug("New level, data reset");
    }

    /// <summary>
    /// Konec levelu, nejvýš jednou za level. Jedna cesta pro úspěch, likvidaci i disconnect.
    /// </summary>
    public static void Finish(EndReason reason)
    {
        // Nothing is published for a level with no registered valuables, and _finished then stays
        // false, so a later call can still publish.
        if (_finished || Items.Count == 0)
        {
            return;
        }

        // Stats are logged and published locally before _finished is set and before they are sent
        // to clients.
        var stats = BuildStats(reason);
        LogStats(stats);
        LevelStats.Publish(stats);
        _finished = true;
        // Klienti level nepočítají – souhrn dostanou od hostitele.
        ItemStats.Network.StatsSync.Send(stats);
    }

    /// <summary>
    /// Clears all per-level state including _level; EnsureCurrentLevel relies on this by assigning
    /// the new level only after calling it.
    /// </summary>
    public static void Reset()
    {
        _finished = false;
        Items.Clear();
        PlayerNames.Clear();
        DamageByCause.Clear();
        PendingCauses.Clear();
        RecentHits.Clear();
        EnemyContacts.Clear();
        MonsterHitTimes.Clear();
        Cosmetics.Clear();
        ExtractionCount = 0;
        TransferredExtracted = 0f;
        _haulGoalOffset = 0f;
        Errors.ResetCounts();
        CurrentBreakCause = null;
        _level = null;
    }

    // ------------------------------------------------------------------ hráči

    public static int PlayerId(PlayerAvatar avatar)
    {
        // Klíčem hráče je Photon ActorNr.
        if (avatar == null)
        {
            // -1 marks a missing avatar and is never stored; 0 is used when the avatar has no
            // photonView, so all such avatars share one key.
            return -1;
        }

        int id = avatar.photonView != null ? avatar.photonView.OwnerActorNr : 0;

        // Jméno z SemiFunc, jinak z playerName.
        string name = null;
        // SemiFunc.PlayerGetName may throw; any exception falls through to playerName.
        try { name = SemiFunc.PlayerGetName(avatar); } catch { }
        if (string.IsNullOrWhiteSpace(name))
        {
            name = avatar.playerName;
        }

        // A real name always overwrites the stored one, but a placeholder is written only when the
        // id has no entry, so an earlier real name is never replaced by "Player N". Every call
        // leaves the id in PlayerNames, and BuildStats emits one player row per key.
        if (!string.IsNullOrWhiteSpace(name))
        {
            PlayerNames[id] = name;
        }
        else if (!PlayerNames.ContainsKey(id))
        {
            PlayerNames[id] = $"Player {id}";
        }

        return id;
    }

    /// <summary>
    /// The fallback matches the placeholder PlayerId stores; id 3 with no known name gives "Player
    /// 3".
    /// </summary>
    private static string PlayerName(int id) => PlayerNames.TryGetValue(id, out var n) ? n : $"Player {id}";

    /// <summary>
    /// Every grabbing player joins Holders, which later splits extracted value; only the first
    /// grabber is credited with finding the item.
    /// </summary>
    public static void OnGrab(ValuableObject valuable, PlayerAvatar avatar)
    {
        var record = Get(valuable);
        if (record == null || avatar == null)
        {
            return;
        }

        int id = PlayerId(avatar);
        record.Holders.Add(id);
        if (record.FirstGrabber < 0)
        {
            record.FirstGrabber = id;
            if (EventsOn)
                LogEvent(valuable, "first picked up by " + PlayerName(id));
        }
    }

    /// <summary>
    /// ResolveCause uses this time to blame a monster for something this player was last holding
    /// within KnockbackSeconds of being hurt.
    /// </summary>
    public static void OnPlayerHurtByMonster(PlayerAvatar avatar)
    {
        if (avatar == null)
        {
            return;
        }

        int id = PlayerId(avatar);
        MonsterHitTimes[id] = Time.time;
        if (EventsOn)
        {
            Plugin.Log.LogInfo($"[event] a monster hurt player {PlayerName(id)}");
        }
    }

    /// <summary>
    /// ResolveCause credits monsters for a loss within KnockbackSeconds of the latest contact.
    /// </summary>
    public static void OnEnemyContact(ValuableObject valuable)
    {
        if (Get(valuable) == null)
        {
            return;
        }

        EnemyContacts[valuable.GetInstanceID()] = Time.time;
    }

    /// <summary>
    /// Writes both maps: PendingCauses is consumed by the next ResolveCause and only counts within
    /// PendingCauseSeconds, while RecentHits covers later loss within KnockbackSeconds, such as the
    /// item landing after being knocked away.
    /// </summary>
    public static void OnHurtColliderHit(ValuableObject valuable, DamageCause cause)
    {
        if (Get(valuable) == null)
        {
            return;
        }

        PendingCauses[valuable.GetInstanceID()] = (cause, Time.time);
        RecentHits[valuable.GetInstanceID()] = (cause, Time.time);
    }

    // ------------------------------------------------- hodnota a její ztráta

    public static void OnPulled(ValuableObject valuable, DamageCause cause)
    {
        if (Get(valuable) == null)
        {
            return;
        }

        // Only the knockback window is set, so a pull never takes the HurtCollider branch of
        // ResolveCause.
        RecentHits[valuable.GetInstanceID()] = (cause, Time.time);
    }

    /// <summary>
    /// Kdo hodnotu ubral: HurtCollider, držící hráč, nedávný zásah, dotyk nepřítele,
    /// naposledy držící hráč, jinak prostředí.
    /// </summary>
    public static DamageCause ResolveCause(ValuableObject valuable, PhysGrabObject grabObject, out string source) =>
        ResolveCause(valuable.GetInstanceID(), grabObject, out source);

    /// <summary>Stejné jako <see cref="ResolveCause(ValuableObject,PhysGrabObject,out string)"/>, ale podle instanceId (např. krabice).</summary>
    public static DamageCause ResolveCause(int id, PhysGrabObject grabObject, out string source)
    {
        // Priority, first match wins: a pending HurtCollider hit no older than
        // PendingCauseSeconds, a player currently holding, a recent hit or pull, recent enemy
        // contact, the last grabber (or monsters if one just hurt that grabber), then Environment.
        // Example: a hit at t=10.0 and a loss at t=10.3 gives the hit's cause; a loss at t=11.0
        // skips it and matches RecentHits, since 1.0 s ≤ 3 s.
        if (PendingCauses.TryGetValue(id, out var pending))
        {
            // The pending entry is removed even when too old, so one hit attributes at most one
            // loss through this branch.
            PendingCauses.Remove(id);
            if (Time.time - pending.Time <= PendingCauseSeconds)
            {
                source = "HurtCollider";
                return pending.Cause;
            }
        }

        if (grabObject != null)
        {
            // With several players holding, the first non-null grabber with an avatar is credited.
            var player = grabObject.playerGrabbing
                .FirstOrDefault(g => g != null && g.playerAvatar != null);
            if (player != null)
            {
                source = "held";
                return new DamageCause(CauseKind.Player, PlayerId(player.playerAvatar));
            }
        }

        if (RecentHits.TryGetValue(id, out var recent) && Time.time - recent.Time <= KnockbackSeconds)
        {
            source = $"knocked away by a hit < {KnockbackSeconds} s";
            return recent.Cause;
        }

        if (EnemyContacts.TryGetValue(id, out var contact) && Time.time - contact <= KnockbackSeconds)
        {
            source = $"bumped into a monster < {KnockbackSeconds} s";
            return DamageCause.Monster;
        }

        // Naposledy držící hráč; když ho nepřítel právě zranil, připíše se pád nepříteli.
        if (grabObject != null && grabObject.lastPlayerGrabbing != null)
        {
            // This branch puts no time window on the release itself; the only time check is how
            // long ago a monster hurt that player.
            int lastId = PlayerId(grabObject.lastPlayerGrabbing);
            if (MonsterHitTimes.TryGetValue(lastId, out var hitTime) && Time.time - hitTime <= KnockbackSeconds)
            {
                source = "dropped after a monster hit";
                return DamageCause.Monster;
            }

            source = $"let go < {KnockbackSeconds} s";
            return new DamageCause(CauseKind.Player, lastId);
        }

        // Reached when nothing was recorded and no last grabber is known.
        source = "nothing";
        return DamageCause.Environment;
    }

    /// <summary>
    /// Read from the config entry on every access, so toggling event logging takes effect
    /// immediately.
    /// </summary>
    public static bool EventsOn => PluginConfig.LogEvents.Value;

    public static void LogEvent(ValuableObject valuable, string what)
    {
        if (!EventsOn)
        {
            return;
        }

        // Logs nothing for objects Get cannot find, which covers everything outside an active
        // level.
        var record = Get(valuable);
        if (record != null)
        {
            Plugin.Log.LogInfo($"[event] {record.Name}: {what}");
        }
    }

    public static void OnValueLost(ValuableObject valuable, float amount, DamageCause cause)
    {
        AddLoss(Get(valuable), amount, cause);
    }

    private static void AddLoss(ItemRecord record, float amount, DamageCause cause)
    {
        // Damage accumulates on every tracked record, but per-cause totals grow only for Counted
        // records, so losses on uncounted items never reach DamageByCause or per-player damage;
        // zero or negative amounts are dropped.
        if (record == null || amount <= 0f)
        {
            return;
        }

        record.Damage += amount;
        if (!record.Counted)
        {
            return;
        }

        // TryGetValue leaves total at 0 for a new cause, so the first loss just stores the amount.
        DamageByCause.TryGetValue(cause, out float total);
        DamageByCause[cause] = total + amount;
    }

    /// <summary>Hra předmětu nastavila novou hodnotu; rozdíl proti aktuální se bere jako obnova.</summary>
    public static void OnValueReset(ValuableObject valuable, float oldOriginal, float oldCurrent,
        bool restartRunning = true)
    {
        var record = Get(valuable);
        if (record == null || record.Fate != ItemFate.InLevel)
        {
            return;
        }

        // Snížení původní hodnoty se do kvóty hry nepromítne (zjištěno z logů).
        if (restartRunning)
        {
            // Only a decrease of the original value feeds the haul-goal offset; original 1000
            // becoming 900 adds 100.
            _haulGoalOffset += Mathf.Max(0f, oldOriginal - valuable.dollarValueOriginal);
        }
        record.OriginalValue = valuable.dollarValueOriginal;
        // The restored amount is how far the old current value sat below the old original, clamped
        // at zero; old original 1000 and old current 700 add 300 to Healed, whatever the new
        // original is.
        float restored = Mathf.Max(0f, oldOriginal - Mathf.Max(oldCurrent, 0f));
        record.Healed += restored;

        if (EventsOn)
            LogEvent(valuable, $"new value ${record.OriginalValue:N0} (was ${oldOriginal:N0}, " +
                $"current ${oldCurrent:N0}, restored ${restored:N0})");
    }

    public static void OnHealed(ValuableObject valuable, float amount)
    {
        var record = Get(valuable);
        if (record == null || amount <= 0f)
        {
            return;
        }

        record.Healed += amount;
    }

    public static void OnDestroyed(ValuableObject valuable, DamageCause cause)
    {
        var record = Get(valuable);
        if (record == null || record.Fate != ItemFate.InLevel)
        {
            return;
        }

        // Ztráta = hodnota, kterou předmět ještě měl v okamžiku zničení.
        OnValueLost(valuable, Mathf.Max(valuable.dollarValueCurrent, 0f), cause);
        // The fate guard at the top makes a second destroy event for the same item add no further
        // loss.
        record.Fate = ItemFate.Destroyed;
        if (EventsOn)
        {
            LogEvent(valuable, "DESTROYED (" + Describe(cause) + ")");
        }
    }

    /// <summary>
    /// Looks the record up by instance id rather than through the object, so the object need not
    /// exist; it still needs an active level and an InLevel item, so boxed contents are credited by
    /// OnBoxExtracted instead.
    /// </summary>
    public static void OnExtracted(int instanceId, float value)
    {
        if (!Active || !Items.TryGetValue(instanceId, out var record) || record.Fate != ItemFate.InLevel)
        {
            return;
        }

        record.Fate = ItemFate.Extracted;
        record.ExtractedValue = value;
        ExtractionCount++;
        if (EventsOn)
        {
            Plugin.Log.LogInfo($"[event] {record.Name}: extracted for ${value:N0}");
        }
    }

    // ------------------------------------------------ aktuální postup RunView

    /// <summary>Součet počítaného obsahu levelu.</summary>
    public static bool TryGetLevelTotals(out LevelStats.Bucket totals)
    {
        totals = default;
        if (!Active || _level == null || _level != LevelGenerator.Instance)
        {
            return false;
        }

        var counted = Items.Values.Where(i => i.Counted).ToList();
        totals = new LevelStats.Bucket(counted.Count, counted.Sum(i => i.OriginalValue));
        // totals is filled even when this returns false for a level with no counted items.
        return counted.Count > 0;
    }

    /// <summary>
    /// Incremented once per extracted valuable, box or cosmetic; cleared by Reset.
    /// </summary>
    public static int ExtractionCount { get; private set; }

    /// <summary>
    /// Počítané předměty: vyndané / momentálně v levelu nebo v krabici.
    /// </summary>
    public static bool TryGetProgress(out LevelStats.Bucket extracted, out LevelStats.Bucket remaining)
    {
        extracted = default;
        remaining = default;
        if (!Active || _level == null || _level != LevelGenerator.Instance)
        {
            return false;
        }

        var counted = Items.Values.Where(i => i.Counted).ToList();
        var ex = counted.Where(i => i.Fate == ItemFate.Extracted).ToList();
        // InLevel items whose object no longer exists are left out of both buckets; boxed items
        // count at their BoxValue.
        var rest = counted.Where(i => (i.Fate == ItemFate.InLevel && i.Valuable != null)
            || i.Fate == ItemFate.InBox).ToList();
        extracted = new LevelStats.Bucket(ex.Count, ex.Sum(i => i.ExtractedValue));
        remaining = new LevelStats.Bucket(rest.Count, rest.Sum(CurrentValue));
        return true;
    }

    /// <summary>Orby monster – vedou se zvlášť od kvóty.</summary>
    public static bool TryGetOrbProgress(out LevelStats.Bucket total, out LevelStats.Bucket extracted)
    {
        total = default;
        extracted = default;
        if (!Active || _level == null || _level != LevelGenerator.Instance)
        {
            return false;
        }

        // Orbs that are also bonus items are excluded, as in BuildStats.
        var orbs = Items.Values.Where(i => i.IsOrb && !i.IsBonus).ToList();
        var ex = orbs.Where(i => i.Fate == ItemFate.Extracted).ToList();
        total = new LevelStats.Bucket(orbs.Count, orbs.Sum(i => i.OriginalValue));
        extracted = new LevelStats.Bucket(ex.Count, ex.Sum(i => i.ExtractedValue));
        return true;
    }

    // --------------------------------------------------------------- statistika

    public static LevelStats BuildStats(EndReason reason)
    {
        var counted = Items.Values.Where(i => i.Counted).ToList();
        var bonus = Items.Values.Where(i => i.IsBonus).ToList();
        var orbs = Items.Values.Where(i => i.IsOrb && !i.IsBonus).ToList();
        var orbsExtracted = orbs.Where(i => i.Fate == ItemFate.Extracted).ToList();
        var extracted = counted.Where(i => i.Fate == ItemFate.Extracted).ToList();
        var destroyed = counted.Where(i => i.Fate == ItemFate.Destroyed).ToList();
        // Předměty v krabici patří mezi nalezené a nevyndané.
        var inLevel = counted.Where(i => i.Fate == ItemFate.InLevel || i.Fate == ItemFate.InBox).ToList();
        // An item is found if someone grabbed it or it ended up in a box; NotFound takes the rest,
        // so the two split inLevel between them.
        var foundLeft = inLevel.Where(i => i.WasGrabbed || i.Fate == ItemFate.InBox).ToList();
        var notFound = inLevel.Where(i => !i.WasGrabbed && i.Fate != ItemFate.InBox).ToList();
        var inBox = inLevel.Where(i => i.Fate == ItemFate.InBox).ToList();
        var damaged = counted.Where(i => i.Damage > 0f).ToList();

        // Destroyed uses OriginalValue, FoundLeft, NotFound and InBox use CurrentValue, and
        // Extracted uses the credited ExtractedValue, so the buckets need not add up to Total.
        // Damaged sums damage over all counted items, which equals the damaged items' sum because
        // AddLoss never adds non-positive amounts.
        var stats = new LevelStats
        {
            Reason = reason,
            Total = new LevelStats.Bucket(counted.Count, counted.Sum(i => i.OriginalValue)),
            Extracted = new LevelStats.Bucket(extracted.Count, extracted.Sum(i => i.ExtractedValue)),
            Destroyed = new LevelStats.Bucket(destroyed.Count, destroyed.Sum(i => i.OriginalValue)),
            FoundLeft = new LevelStats.Bucket(foundLeft.Count, foundLeft.Sum(CurrentValue)),
            NotFound = new LevelStats.Bucket(notFound.Count, notFound.Sum(CurrentValue)),
            NotFoundSeen = notFound.Count(i => i.Valuable != null && i.Valuable.discovered),
            Damaged = new LevelStats.Bucket(damaged.Count, counted.Sum(i => i.Damage)),
            Healed = counted.Sum(i => i.Healed),
            ExtractedUnassigned = extracted.Where(i => i.Holders.Count == 0).Sum(i => i.ExtractedValue),
            Bonus = new LevelStats.Bucket(bonus.Count, bonus.Sum(i => i.OriginalValue)),
            InBox = new LevelStats.Bucket(inBox.Count, inBox.Sum(CurrentValue)),
            Orbs = new LevelStats.Bucket(orbs.Count, orbs.Sum(i => i.OriginalValue)),
            OrbsExtracted = new LevelStats.Bucket(orbsExtracted.Count, orbsExtracted.Sum(i => i.ExtractedValue)),
            Transferred = TransferredExtracted,
            Cosmetics = BuildCosmeticStats(),
        };

        // Rows are ordered by largest loss first, with player names resolved at build time.
        foreach (var pair in DamageByCause.OrderByDescending(kv => kv.Value))
        {
            stats.DamageByCause.Add(new LevelStats.CauseRow
            {
                Kind = pair.Key.Kind,
                PlayerName = pair.Key.Kind == CauseKind.Player ? PlayerName(pair.Key.PlayerId) : null,
                Value = pair.Value,
            });
        }

        // One row per player id ever seen by PlayerId, even with nothing found or extracted; an
        // item's extracted value is split evenly over its Holders, so 600 with two holders credits
        // each 300.
        foreach (int id in PlayerNames.Keys)
        {
            DamageByCause.TryGetValue(new DamageCause(CauseKind.Player, id), out float damage);
            stats.Players.Add(new LevelStats.PlayerRow
            {
                Name = PlayerName(id),
                Found = counted.Count(i => i.FirstGrabber == id),
                Extracted = extracted.Where(i => i.Holders.Contains(id)).Sum(i => i.ExtractedValue / i.Holders.Count),
                Damage = damage,
            });
        }
        // Players ordered by extracted value, highest first.
        stats.Players.Sort((a, b) => b.Extracted.CompareTo(a.Extracted));

        return stats;
    }

    /// <summary>
    /// Same output as Finish's log, but nothing is published or sent and _finished is untouched.
    /// </summary>
    public static void LogSummary() => LogStats(BuildStats(EndReason.Manual));

    private static void LogStats(LevelStats s)
    {
        var log = Plugin.Log;
        log.LogInfo($"=== ItemStats ({s.Reason}) ===");
        log.LogInfo($"Total in level:          {s.Total.Count,3} pcs  ${s.Total.Value:N0}");
        log.LogInfo($"  Extracted:             {s.Extracted.Count,3} pcs  ${s.Extracted.Value:N0}");
        if (s.Transferred > 0f)
        {
            log.LogInfo($"    + carried over from the previous level:  ${s.Transferred:N0}");
        }

        log.LogInfo($"  Destroyed:             {s.Destroyed.Count,3} pcs  (originally ${s.Destroyed.Value:N0})");
        log.LogInfo($"  Found, not extracted:  {s.FoundLeft.Count,3} pcs  ${s.FoundLeft.Value:N0}" +
            (s.InBox.Count > 0 ? $"  (of which in a box: {s.InBox.Count} pcs ${s.InBox.Value:N0})" : ""));
        log.LogInfo($"  Not found:             {s.NotFound.Count,3} pcs  ${s.NotFound.Value:N0}" +
            $"  (of which seen: {s.NotFoundSeen})");
        log.LogInfo($"Damaged:                 {s.Damaged.Count,3} pcs  loss ${s.Damaged.Value:N0}" +
            (s.Healed > 0f ? $"  (restored ${s.Healed:N0})" : ""));

        foreach (var row in s.DamageByCause)
            log.LogInfo($"  {(row.Kind == CauseKind.Player ? "Player " + row.PlayerName : row.Kind.ToString())}: ${row.Value:N0}");

        if (s.Players.Count > 0)
        {
            log.LogInfo("Per player:");
            foreach (var p in s.Players)
                log.LogInfo($"  {p.Name}: found {p.Found} pcs, extracted ${p.Extracted:N0}, damaged ${p.Damage:N0}");
        }

        if (s.ExtractedUnassigned > 0f)
            log.LogInfo($"  Extracted without a carrier (unassigned): ${s.ExtractedUnassigned:N0}");

        if (s.Orbs.Count > 0)
            log.LogInfo($"Monster orbs (separate): {s.Orbs.Count} pcs ${s.Orbs.Value:N0}, " +
                $"extracted {s.OrbsExtracted.Count} pcs ${s.OrbsExtracted.Value:N0}");

        if (s.Bonus.Count > 0)
            log.LogInfo($"Bonus (not counted): {s.Bonus.Count} pcs, ${s.Bonus.Value:N0}");

        var cos = s.Cosmetics;
        if (cos.Total > 0)
            log.LogInfo($"Cosmetic boxes: {cos.Total} pcs (extracted {cos.Extracted}, destroyed {cos.Destroyed}, " +
                $"found and not extracted {cos.FoundLeft}, not found {cos.NotFound})");

        // Kontrola proti kvótě hry (haulGoalMax).
        var counted = Items.Values.Where(i => i.Counted).ToList();
        var inLevel = counted.Where(i => i.Fate == ItemFate.InLevel).ToList();
        if (RoundDirector.instance != null)
        {
            // Compares the game's haulGoalMax with the OriginalValue of every stored item, bonus
            // and orbs included, plus the offset from OnValueReset; the float is truncated before
            // comparing, so 12,345.7 is compared as 12,345.
            int gameGoal = RoundDirector.instance.haulGoalMax;
            float ourGoal = Items.Values.Sum(i => i.OriginalValue) + _haulGoalOffset;
            log.LogInfo($"Check against the game (haulGoalMax): game ${gameGoal:N0}, ours ${ourGoal:N0} → " +
                ((int)ourGoal == gameGoal ? "OK" : "MISMATCH"));
        }

        // InLevel items whose Unity object is gone were never recorded as extracted or destroyed.
        int vanished = inLevel.Count(i => i.Valuable == null);
        if (vanished > 0)
        {
            log.LogWarning($"{vanished} items disappeared without a record (neither extracted nor destroyed)");
        }

        // Detail po předmětech jen v debug logu.
        foreach (var item in counted.Where(i => i.Damage > 0f || i.Fate != ItemFate.InLevel))
        {
            // Only items that were damaged or no longer sit in the level are listed.
            log.LogDebug($"  {item.Name}: ${item.OriginalValue:N0}, {item.Fate}, loss ${item.Damage:N0}, holders {item.Holders.Count}");
        }
    }

    // ------------------------------------------------------------------ pomocné

    private static float CurrentValue(ItemRecord item)
    {
        // BoxValue je hodnota v momentě pohlcení krabicí.
        if (item.Fate == ItemFate.InBox)
        {
            return item.BoxValue;
        }

        // A missing object counts as 0 and a negative current value is clamped to 0.
        return item.Valuable != null ? Mathf.Max(item.Valuable.dollarValueCurrent, 0f) : 0f;
    }

    /// <summary>
    /// Player causes show the player's name; Monster and Trap get plural labels, and every other
    /// kind falls back to "Environment".
    /// </summary>
    public static string Describe(DamageCause cause) => cause.Kind == CauseKind.Player
        ? "Player " + PlayerName(cause.PlayerId)
        : cause.Kind switch
        {
            CauseKind.Monster => "Monsters",
            CauseKind.Trap => "Traps",
            _ => "Environment",
        };

    /// <summary>
    /// "Valuable Vase(Clone)" becomes "Vase".
    /// </summary>
    private static string CleanName(string name) =>
        name.Replace("(Clone)", "").Replace("Valuable ", "").Trim();

    /// <summary>
    /// Keyed by the ValuableObject's instance id; records outlive their objects until Reset.
    /// </summary>
    private static readonly Dictionary<int, ItemRecord> Items = new();
    /// <summary>
    /// Keyed by the actor number from PlayerId; every key produces a player row in BuildStats.
    /// </summary>
    private static readonly Dictionary<int, string> PlayerNames = new();
    /// <summary>
    /// Per-cosmetic state; Found records a grab and Fate whether it was extracted or destroyed.
    /// </summary>
    private sealed class CosmeticRecord
    {
        public string Rarity;
        public ItemFate Fate;
        public bool Found;
    }

    /// <summary>
    /// Keyed by the cosmetic's instance id.
    /// </summary>
    private static readonly Dictionary<int, CosmeticRecord> Cosmetics = new();
    /// <summary>
    /// Last time a monster hurt each player id, read only by ResolveCause.
    /// </summary>
    private static readonly Dictionary<int, float> MonsterHitTimes = new();
    /// <summary>
    /// Loss totals per cause, fed only by counted items.
    /// </summary>
    private static readonly Dictionary<DamageCause, float> DamageByCause = new();
    /// <summary>
    /// One entry per instance id; a newer hit overwrites the old one and ResolveCause removes it
    /// when reading.
    /// </summary>
    private static readonly Dictionary<int, (DamageCause Cause, float Time)> PendingCauses = new();
    /// <summary>
    /// Entries are overwritten but not removed before Reset, so only the timestamp check limits
    /// their effect.
    /// </summary>
    private static readonly Dictionary<int, (DamageCause Cause, float Time)> RecentHits = new();
    /// <summary>
    /// Last enemy contact per instance id, also limited only by its timestamp.
    /// </summary>
    private static readonly Dictionary<int, float> EnemyContacts = new();
}
