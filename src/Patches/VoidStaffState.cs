using System.Collections.Generic;
using ItemStats.Tracking;
using UnityEngine;

namespace ItemStats.Patches;

// Void staff ownership: projectile hits are staged with their caster, and a slow field that
// starts close to a recent hit is assigned to that caster.
internal static class VoidStaffState
{
    /// <summary>
    /// A field is matched only if it starts within 1 second and 2 units of a staged hit. For
    /// example, a field 2.5 units away, or one starting 1.2 s later, gets no owner.
    /// </summary>
    private const float SpawnMatchSeconds = 1f;
    private const float SpawnMatchDistance = 2f;

    /// <summary>
    /// Several casters can be staged at once. Each entry is matched to at most one field.
    /// </summary>
    private static readonly List<(PlayerAvatar Player, Vector3 At, float Time)> RecentSpawns = [];
    private static readonly Dictionary<SlowWalkerAttack, PlayerAvatar> Fields = [];

    // stage the caster of a projectile that will spawn something on hit
    public static void OnProjectileHit(SlowProjectile projectile, Vector3 position)
    {
        if (!LevelTracker.Active || projectile.destroyed || projectile.playerCausingHurt == null
            || !projectile.prefabToInstantiateOnHit.IsValid())
        {
            return;
        }

        // Stale entries are pruned on every add, so the list holds only hits from roughly the last
        // second.
        RecentSpawns.RemoveAll(s => Time.time - s.Time > SpawnMatchSeconds);
        RecentSpawns.Add((projectile.playerCausingHurt, position, Time.time));
    }

    public static void OnFieldStart(SlowWalkerAttack field)
    {
        // Monster fields (enemy set) never get an owner.
        if (field.enemy != null || RecentSpawns.Count == 0)
        {
            return;   // monster slow fields / nothing staged
        }

        // prune destroyed fields
        var dead = new List<SlowWalkerAttack>();
        // Destroyed keys compare equal to null in Unity. They are collected first because a
        // dictionary cannot be changed while it is being enumerated.
        foreach (var key in Fields.Keys)
        {
            if (key == null)
            {
                dead.Add(key);
            }
        }

        foreach (var key in dead)
        {
            Fields.Remove(key);
        }

        // nearest recent hit within range and time
        var best = -1;
        // Starting at the match distance means only hits within 2 units qualify. With <=, a tie
        // goes to the later entry.
        var bestDistance = SpawnMatchDistance;
        var at = field.transform.position;
        for (var i = 0; i < RecentSpawns.Count; i++)
        {
            var s = RecentSpawns[i];
            if (Time.time - s.Time > SpawnMatchSeconds || s.Player == null)
            {
                continue;
            }
            var d = Vector3.Distance(s.At, at);
            if (d <= bestDistance)
            {
                best = i;
                bestDistance = d;
            }
        }

        if (best < 0)
        {
            return;
        }

        var owner = RecentSpawns[best].Player;
        // The hit is consumed so one projectile hit owns at most one field.
        RecentSpawns.RemoveAt(best);
        Fields[field] = owner;

        if (LevelTracker.EventsOn)
        {
            Plugin.Log.LogInfo("[event] void staff field cast by "
                + LevelTracker.Describe(new DamageCause(CauseKind.Player, LevelTracker.PlayerId(owner))));
        }
    }

    // owner of the staff field a HurtCollider belongs to, if any
    public static PlayerAvatar? FieldOwner(HurtCollider hurtCollider)
    {
        // GetComponentInParent is skipped entirely when no field has an owner.
        return Fields.Count == 0 ? null : FieldOwner(hurtCollider.GetComponentInParent<SlowWalkerAttack>());
    }

    public static PlayerAvatar? FieldOwner(SlowWalkerAttack? field)
    {
        // A destroyed owner compares equal to null, so its field is treated as unowned.
        return field != null && field.enemy == null
            && Fields.TryGetValue(field, out var owner) && owner != null
            ? owner
            : null;
    }
}
