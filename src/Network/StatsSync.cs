using System.Collections.Generic;
using ExitGames.Client.Photon;
using ItemStats.Tracking;
using Photon.Pun;
using Photon.Realtime;

namespace ItemStats.Network;

/// <summary>
/// In multiplayer only the host measures. It advertises its ItemStats version in the room and sends
/// each summary and progress record as an event to the other players, who show what arrives.
/// </summary>
internal static class StatsSync
{
    private const string VersionKey = "ItemStats.Version";
    private const string FormatKey = "ItemStats.Format";
    private const string ProgressKey = "ItemStats.Progress";
    private const byte SummaryEvent = 171;
    private const byte ProgressEvent = 172;

    /// <summary>Layout of the records. A host that advertises another one sends what this version can't read.</summary>
    private const int Format = 1;

    private static bool _listening;
    private static Room _advertisedIn;
    private static LevelProgress _progress;
    private static LevelGenerator _progressLevel;
    private static int _revision;

    /// <summary>Live figures of the host's current level, as the overlay shows them.</summary>
    public struct LevelProgress
    {
        public LevelStats.Bucket StartTotals;
        public LevelStats.Bucket Extracted;
        public LevelStats.Bucket Remaining;
        public LevelStats.Bucket Orbs;
        public LevelStats.Bucket OrbsExtracted;
        public float Transferred;
        public LevelStats.CosmeticStats StartCosmetics;
        public LevelStats.CosmeticStats Cosmetics;
        /// <summary>Raised on the client for every record it receives, so the overlay can spot a new one.</summary>
        public int Revision;
    }

    /// <summary>
    /// ItemStats stays off on this machine while the game has no run manager: nothing to measure,
    /// sync or show.
    /// </summary>
    public static bool Dormant => RunManager.instance == null;

    /// <summary>The ItemStats version the host advertises, or null where it advertises none.</summary>
    public static string HostModVersion => HostProperty(VersionKey) as string;

    /// <summary>In a room whose host advertises no ItemStats, so nothing will arrive.</summary>
    public static bool HostLacksMod => PhotonNetwork.InRoom && HostModVersion == null;

    /// <summary>Whether the host sends live progress, not only the summary after the level.</summary>
    public static bool HostSendsProgress => HostProperty(ProgressKey) is true;

    /// <summary>The host's version where its records are in a layout this version can't read, else null.</summary>
    public static string IncompatibleHost =>
        HostModVersion != null && !PhotonNetwork.IsMasterClient && !(HostProperty(FormatKey) is Format) ? HostModVersion : null;

    private static bool IsClient => PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient;

    /// <summary>Only a host with other players in the room sends anything.</summary>
    private static bool HostWithPlayers => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom.PlayerCount > 1;

    private static object HostProperty(string key) =>
        PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out var value) ? value : null;

    /// <summary>Called every frame: listens for the host's records, and on a host advertises it once per room.</summary>
    public static void Tick()
    {
        if (!_listening)
        {
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            _listening = true;
        }

        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && _advertisedIn != PhotonNetwork.CurrentRoom)
        {
            _advertisedIn = PhotonNetwork.CurrentRoom;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
            {
                [VersionKey] = Plugin.PluginVersion,
                [FormatKey] = Format,
                [ProgressKey] = true,
            });
        }
    }

    public static void Send(LevelStats stats)
    {
        if (!HostWithPlayers)
        {
            return;
        }

        var data = new List<object> { Format, (int)stats.Reason };
        foreach (var bucket in new[] { stats.Total, stats.Extracted, stats.Destroyed, stats.FoundLeft, stats.NotFound, stats.Damaged,
                     stats.Bonus, stats.Orbs, stats.OrbsExtracted, stats.InBox })
        {
            Put(data, bucket);
        }

        data.AddRange(new object[] { stats.NotFoundSeen, stats.Healed, stats.ExtractedUnassigned, stats.Transferred });
        Put(data, stats.Cosmetics);
        data.Add(stats.DamageByCause.Count);
        foreach (var row in stats.DamageByCause)
        {
            data.AddRange(new object[] { (int)row.Kind, row.PlayerName, row.Value });
        }

        data.Add(stats.Players.Count);
        foreach (var player in stats.Players)
        {
            data.AddRange(new object[] { player.Name, player.Found, player.Extracted, player.Damage });
        }

        Raise(SummaryEvent, data);
    }

    public static void SendProgress(LevelProgress progress)
    {
        if (!HostWithPlayers)
        {
            return;
        }

        var data = new List<object> { Format };
        foreach (var bucket in new[] { progress.StartTotals, progress.Extracted, progress.Remaining, progress.Orbs, progress.OrbsExtracted })
        {
            Put(data, bucket);
        }

        data.Add(progress.Transferred);
        Put(data, progress.StartCosmetics);
        Put(data, progress.Cosmetics);
        Raise(ProgressEvent, data);
    }

    /// <summary>The latest progress the host sent for the level this client is in now.</summary>
    public static bool TryGetClientProgress(out LevelProgress progress)
    {
        progress = _progress;
        return IsClient && _progressLevel != null && _progressLevel == LevelGenerator.Instance;
    }

    private static void Raise(byte code, List<object> data) =>
        PhotonNetwork.RaiseEvent(code, data.ToArray(), new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);

    private static void Put(List<object> data, LevelStats.Bucket bucket)
    {
        data.Add(bucket.Count);
        data.Add(bucket.Value);
    }

    private static void Put(List<object> data, LevelStats.CosmeticStats c) =>
        data.AddRange(new object[] { c.Total, c.Extracted, c.Destroyed, c.FoundLeft, c.NotFound });

    private static void OnEvent(EventData e)
    {
        try
        {
            // Clients never count a level themselves; they take the host's records, in a layout they read.
            if (!IsClient || !(e.CustomData is object[] data) || data.Length == 0 || !(data[0] is Format))
            {
                return;
            }

            var read = new Reader(data);
            if (e.Code == SummaryEvent)
            {
                LevelStats.Publish(ReadStats(read));
            }
            else if (e.Code == ProgressEvent)
            {
                _progress = new LevelProgress
                {
                    StartTotals = read.Bucket(),
                    Extracted = read.Bucket(),
                    Remaining = read.Bucket(),
                    Orbs = read.Bucket(),
                    OrbsExtracted = read.Bucket(),
                    Transferred = read.Float(),
                    StartCosmetics = read.Cosmetics(),
                    Cosmetics = read.Cosmetics(),
                    Revision = ++_revision,
                };
                _progressLevel = LevelGenerator.Instance;
            }
        }
        catch (System.Exception ex)
        {
            Errors.Report("StatsSync receive", ex);
        }
    }

    private static LevelStats ReadStats(Reader read)
    {
        var stats = new LevelStats
        {
            Reason = (EndReason)read.Int(),
            Total = read.Bucket(),
            Extracted = read.Bucket(),
            Destroyed = read.Bucket(),
            FoundLeft = read.Bucket(),
            NotFound = read.Bucket(),
            Damaged = read.Bucket(),
            Bonus = read.Bucket(),
            Orbs = read.Bucket(),
            OrbsExtracted = read.Bucket(),
            InBox = read.Bucket(),
            NotFoundSeen = read.Int(),
            Healed = read.Float(),
            ExtractedUnassigned = read.Float(),
            Transferred = read.Float(),
            Cosmetics = read.Cosmetics(),
        };
        for (var n = read.Int(); n > 0; n--)
        {
            stats.DamageByCause.Add(new LevelStats.CauseRow { Kind = (CauseKind)read.Int(), PlayerName = read.Text(), Value = read.Float() });
        }

        for (var n = read.Int(); n > 0; n--)
        {
            stats.Players.Add(new LevelStats.PlayerRow { Name = read.Text(), Found = read.Int(), Extracted = read.Float(), Damage = read.Float() });
        }

        return stats;
    }

    /// <summary>Reads a record in the order it was written, after its format number.</summary>
    private sealed class Reader
    {
        private readonly object[] _data;
        private int _at = 1;

        public Reader(object[] data) => _data = data;

        public int Int() => (int)_data[_at++];
        public float Float() => (float)_data[_at++];
        public string Text() => (string)_data[_at++];
        public LevelStats.Bucket Bucket() => new LevelStats.Bucket(Int(), Float());

        public LevelStats.CosmeticStats Cosmetics() => new LevelStats.CosmeticStats
        {
            Total = Int(), Extracted = Int(), Destroyed = Int(), FoundLeft = Int(), NotFound = Int(),
        };
    }
}
