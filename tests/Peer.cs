using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ExitGames.Client.Photon;
using Photon.Pun;
using Xunit;

namespace ItemStats.Tests;

/// <summary>
/// The other player of a room, played raw over the stand-in's wire: the host of a room this process
/// joins, or a player who joins this process's room. It records what reaches it.
/// </summary>
internal sealed class Peer : IDisposable
{
    private readonly BlockingCollection<object[]> _received = new();
    private TcpListener _listener;
    private PhotonNetwork.Link _link;

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Joins the room this process created.</summary>
    public static Peer JoinRoomOf(int port)
    {
        var peer = new Peer { _link = new PhotonNetwork.Link(new TcpClient(IPAddress.Loopback.ToString(), port)) };
        peer._link.Send(new object[] { "join" });
        peer.Listen();
        return peer;
    }

    /// <summary>Hosts a room with these properties, as a host with or without ItemStats would, and lets this process join it.</summary>
    public static Peer Host(Hashtable properties)
    {
        var port = FreePort();
        var peer = new Peer { _listener = new TcpListener(IPAddress.Loopback, port) };
        peer._listener.Start();
        var accepted = Task.Run(() =>
        {
            peer._link = new PhotonNetwork.Link(peer._listener.AcceptTcpClient());
            peer._link.Read();
            peer._link.Send(new object[] { "welcome", 2, properties });
            peer.Listen();
        });
        Assert.True(PhotonNetwork.JoinRoom(port));
        accepted.Wait();
        return peer;
    }

    /// <summary>The next message of this kind (and event code), skipping others.</summary>
    public object[] Next(string kind, byte code = 0)
    {
        // Frames go on meanwhile, without time passing, so this process takes in what the peer sent.
        for (var waited = 0; waited < 5000; waited += 10)
        {
            UnityEngine.EngineLoop.Step(0f);
            if (_received.TryTake(out var message, 10) && (string)message[0] == kind && (code == 0 || (byte)message[1] == code))
            {
                return message;
            }
        }

        throw new TimeoutException("nothing of " + kind + " arrived");
    }

    /// <summary>Raises an event as the master client, and lets this process take it in.</summary>
    public void Raise(byte code, object content)
    {
        _link.Send(new object[] { "event", code, content, 1 });
        Thread.Sleep(50);
        Game.Step();
    }

    public void Dispose()
    {
        PhotonNetwork.LeaveRoom();
        _link?.Client.Close();
        _listener?.Stop();
        Game.Step();
    }

    private void Listen() => new Thread(() =>
    {
        try
        {
            while (true)
            {
                _received.Add((object[])_link.Read());
            }
        }
        catch (Exception)
        {
            // The room closed.
        }
    }) { IsBackground = true }.Start();
}
