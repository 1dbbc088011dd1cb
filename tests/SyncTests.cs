/*
 * Checks the network share of the plug-in with a raw Photon peer as the other player. In
 * HostALevel this process hosts a level and reads what the peer receives: the welcome with the
 * room properties, the live progress and the summary. The client tests replay these payloads from
 * a peer acting as host and check the overlay and LevelStats. Other tests cover hosts without the
 * plug-in or with another version, and a Harmony spy that counts sends in single player.
 */
using System.Linq;
using System.Text.Json;
using ExitGames.Client.Photon;
using HarmonyLib;
using ItemStats.Network;
using ItemStats.Tracking;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using static ItemStats.Tests.Game;

namespace ItemStats.Tests;

/// <summary>
/// The host sends its figures and a client shows them, and the rules StatsSync rests on, with a raw
/// peer as the other player.
/// </summary>
public class SyncTests
{
    /// <summary>
    /// The event codes these tests expect the host to raise for the summary and the live progress.
    /// </summary>
    private const byte SummaryEvent = 171;
    private const byte ProgressEvent = 172;

    /// <summary>
    /// The room properties the tests use to advertise a host's plug-in version, data format and
    /// progress flag.
    /// </summary>
    private static Hashtable Room(string version, int format, bool progress) => new()
    {
        ["ItemStats.Version"] = version,
        ["ItemStats.Format"] = format,
        ["ItemStats.Progress"] = progress,
    };

    /// <summary>This process hosts one level with a joined peer; returns what the peer received.</summary>
    private static (Hashtable Welcome, object Progress, object Summary, LevelStats Sent) HostALevel()
    {
        var port = Peer.FreePort();
        PhotonNetwork.CreateRoom(port);
        NewLevel();
        using var peer = Peer.JoinRoomOf(port);
        // The third element of the welcome message carries the room properties.
        var welcome = (Hashtable)peer.Next("welcome")[2];
        var item = Valuable(1000f);
        Valuable(500f);
        var bob = Player("Bob", 2);
        Step(2.5f);
        item.GrabPlayerAddRPC(bob.GetComponent<PhotonView>().ViewID);
        Extract(item);
        Step();
        // The first progress event is skipped; the second, sent after the extraction, is the one
        // returned.
        peer.Next("event", ProgressEvent);
        var progress = peer.Next("event", ProgressEvent)[2];
        Run.ChangeLevel(true, false);
        // Completing the level makes the host send the summary, which the peer then reads.
        return (welcome, progress, peer.Next("event", SummaryEvent)[2], LevelStats.Last);
    }

    [Fact]
    public void HostSends_ItsVersionTheLiveProgressAndTheSummary()
    {
        var (welcome, progress, summary, _) = HostALevel();

        Assert.Equal("1.0.0", welcome["ItemStats.Version"]);
        // After the leading field come the figures for 2 items at $1,500 at the start, 1 at $1,000
        // extracted and 1 at $500 left.
        Assert.Equal(new object[] { 1, 2, 1500f, 1, 1000f, 1, 500f }, ((object[])progress).Take(7));
        Assert.Contains("Bob", (object[])summary);
    }

    [Fact]
    public void ClientShows_TheHostsRecordsEqualToWhatWasSent()
    {
        var (_, progress, summary, sent) = HostALevel();
        NewLevel();
        // The captured payloads are now replayed from a peer acting as host to this process as
        // client.
        using var host = Peer.Host(Room("1.0.0", 1, true));

        host.Raise(ProgressEvent, progress);
        Step(2.5f);
        Assert.Contains("2 pcs   ·   <color=#7ee07e>$1,500</color>", Overlay);
        Press(KeyCode.F8);
        Assert.Contains("Left in level</color>\t1 pcs\t$500", Overlay);
        host.Raise(SummaryEvent, summary);
        Run.SetLevel(LevelKind.Shop);
        Step();

        var options = new JsonSerializerOptions { IncludeFields = true };
        // Serializing both records, with fields included, proves the client rebuilt exactly what
        // the host sent.
        Assert.Equal(JsonSerializer.Serialize(sent, options), JsonSerializer.Serialize(LevelStats.Last, options));
        Assert.Contains("Level completed", Overlay);
        Assert.Contains("Bob\t1\t$1,000\t–", Overlay);
    }

    [Fact]
    public void HostWithoutItemStatsAnOlderOrAnotherVersion_IsToldApart()
    {
        NewLevel();
        // A host whose room has no plug-in properties counts as lacking the mod.
        using (Peer.Host(new Hashtable()))
        {
            Step(2.5f);
            Assert.True(StatsSync.HostLacksMod);
            Assert.Contains("The host does not have ItemStats.", Overlay);
        }

        NewLevel();
        // Version 0.9.0 with the same format counts as older, not as incompatible.
        using (Peer.Host(Room("0.9.0", 1, false)))
        {
            Press(KeyCode.F8);
            Assert.False(StatsSync.HostLacksMod);
            Assert.Null(StatsSync.IncompatibleHost);
            Assert.Contains("The host has an older ItemStats (0.9.0)", Overlay);
            Press(KeyCode.F8);
        }

        NewLevel();
        using var other = Peer.Host(Room("2.0.0", 2, true));
        var revision = LevelStats.Revision;
        // A host with another format is recorded as incompatible, and its summary is dropped, so
        // the revision stays the same.
        other.Raise(SummaryEvent, new object[] { 2, 0 });
        Press(KeyCode.F8);
        Assert.Equal("2.0.0", StatsSync.IncompatibleHost);
        Assert.Equal(revision, LevelStats.Revision);
        Assert.Contains("The host has a different ItemStats version (2.0.0).", Overlay);
        Press(KeyCode.F8);
    }

    [Fact]
    public void ClientProgress_BelongsToItsLevel_AndAClientNeverCountsALevel()
    {
        var (_, progress, _, _) = HostALevel();
        NewLevel();
        using var host = Peer.Host(Room("1.0.0", 1, true));
        host.Raise(ProgressEvent, progress);
        Assert.True(StatsSync.TryGetClientProgress(out var first));

        // A level event from the host clears the stored progress; the next progress gets a higher
        // revision.
        host.Raise(RunManager.LevelEvent, (int)LevelKind.Level);
        Assert.False(StatsSync.TryGetClientProgress(out _));
        host.Raise(ProgressEvent, progress);
        Assert.True(StatsSync.TryGetClientProgress(out var second));
        Assert.True(second.Revision > first.Revision);

        Valuable(1000f);
        Step();
        Run.ChangeLevel(true, false);
        // A client never writes its own level summary.
        Assert.DoesNotContain("=== ItemStats", Log);
    }

    private static int _sent;

    /// <summary>
    /// A Harmony prefix with no return value, so RaiseEvent still runs after it; it only counts the
    /// two plug-in events.
    /// </summary>
    private static void CountSends(byte eventCode)
    {
        if (eventCode == SummaryEvent || eventCode == ProgressEvent)
        {
            _sent++;
        }
    }

    [Fact]
    public void NothingIsSent_InSinglePlayerOrWithNoOtherPlayer()
    {
        var spy = new Harmony("tests.spy");
        spy.Patch(AccessTools.Method(typeof(PhotonNetwork), nameof(PhotonNetwork.RaiseEvent)),
            prefix: new HarmonyMethod(typeof(SyncTests), nameof(CountSends)));
        try
        {
            _sent = 0;
            NewLevel();
            Valuable(1000f);
            Step(2.5f);
            Run.ChangeLevel(true, false);

            // A room with no other player must not send either, even though the summary is still
            // logged locally.
            PhotonNetwork.CreateRoom(Peer.FreePort());
            NewLevel();
            Valuable(1000f);
            Step(2.5f);
            Run.ChangeLevel(true, false);
            PhotonNetwork.LeaveRoom();

            Assert.Contains("=== ItemStats (LevelCompleted) ===", Log);
            Assert.Equal(0, _sent);
        }
        finally
        {
            // Unpatching in finally keeps the spy from counting in other tests, even when an
            // assertion fails.
            spy.UnpatchAll("tests.spy");
        }
    }
}
