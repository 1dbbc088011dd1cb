// Stand-in for Photon PUN, the game's networking. A room runs over TCP on this machine (127.0.0.1) at
// a port the host's part chooses: the master client creates it, other processes join it. Room
// properties and raised events reach the other players; what arrives is dispatched on the main
// thread, once a frame, by a PhotonHandler behaviour, as PUN does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// Photon's Hashtable returns null for a missing key. This one inherits Dictionary's indexer,
    /// which throws KeyNotFoundException.
    /// </summary>
    public class Hashtable : Dictionary<object, object>
    {
    }

    /// <summary>Everything here goes over TCP, so every send is reliable.</summary>
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = default;
    }

    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }
}

namespace Photon.Realtime
{
    using Photon.Pun;

    public enum ReceiverGroup
    {
        Others = 0,
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class Player
    {
        public int ActorNumber { get; internal set; }
        public bool IsMasterClient => ActorNumber == PhotonNetwork.MasterActorNumber;
    }

    public class Room
    {
        public int PlayerCount { get; internal set; } = 1;
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>Merged here at once and sent to every other player.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var pair in propertiesToSet)
            {
                CustomProperties[pair.Key] = pair.Value;
            }

            PhotonNetwork.Broadcast(new object[] { "props", propertiesToSet }, null);
            return true;
        }
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        internal void Raise(EventData data) => EventReceived?.Invoke(data);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        internal const int MasterActorNumber = 1;

        static readonly ConcurrentQueue<(Link From, object[] Message)> Inbox = new ConcurrentQueue<(Link, object[])>();
        static readonly List<Link> Links = new List<Link>();
        static TcpListener _listener;
        static int _nextActor = MasterActorNumber + 1;

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; } = new Player { ActorNumber = MasterActorNumber };
        public static bool InRoom => CurrentRoom != null;
        /// <summary>
        /// PUN's IsMasterClient is false outside a room unless offline mode is on. Here a process
        /// that is not in a room counts as master client.
        /// </summary>
        public static bool IsMasterClient => !InRoom || LocalPlayer.IsMasterClient;

        /// <summary>Raised on the main thread when this player is no longer in the room (the host left).</summary>
        public static event Action LeftRoom;

        /// <summary>Creates the room as master client, listening on 127.0.0.1 at the given port; false where the port is taken.</summary>
        public static bool CreateRoom(int port)
        {
            // The thread keeps its own listener, as the field is cleared when the room closes.
            var listener = _listener = new TcpListener(IPAddress.Loopback, port);
            // PUN creates a named room through Photon's servers and reports success later in a
            // callback. Here the room is this process listening on a local port, and the result is
            // settled before returning.
            try
            {
                listener.Start();
            }
            catch (SocketException)
            {
                return false;
            }

            LocalPlayer = new Player { ActorNumber = MasterActorNumber };
            CurrentRoom = new Room();
            EnsureHandler();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Open(listener.AcceptTcpClient());
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
            return true;
        }

        /// <summary>Joins the room on 127.0.0.1 at the given port; true once the master client welcomed us, false where no room listens.</summary>
        public static bool JoinRoom(int port, int timeoutMs = 10000)
        {
            TcpClient client;
            try
            {
                client = new TcpClient(IPAddress.Loopback.ToString(), port);
            }
            catch (SocketException)
            {
                return false;
            }

            var link = Open(client);
            link.Send(new object[] { "join" });
            EnsureHandler();
            // PUN's JoinRoom returns once the request is sent and reports the result through
            // callbacks. This one blocks, dispatching every 10 ms, until the welcome arrives or
            // the timeout passes.
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (CurrentRoom == null && DateTime.UtcNow < until)
            {
                Thread.Sleep(10);
                Dispatch();
            }

            return InRoom;
        }

        public static void LeaveRoom()
        {
            // PUN leaves asynchronously and reports it through OnLeftRoom callbacks. Here the
            // links close and the room clears at once, and LeftRoom is not raised for this
            // process.
            _listener?.Stop();
            _listener = null;
            lock (Links)
            {
                foreach (var link in Links)
                {
                    link.Client.Close();
                }

                Links.Clear();
            }

            CurrentRoom = null;
            LocalPlayer = new Player { ActorNumber = MasterActorNumber };
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom)
            {
                return false;
            }

            // Every caller sends to the others, which is all this stand-in does.
            Broadcast(new object[] { "event", eventCode, eventContent, LocalPlayer.ActorNumber }, null);
            return true;
        }

        /// <summary>What arrived since the last frame, handled on the main thread.</summary>
        internal static void Dispatch()
        {
            while (Inbox.TryDequeue(out var item))
            {
                var (from, message) = item;
                lock (Links)
                {
                    // What a link of a room already left sent says nothing of the room now.
                    if (!Links.Contains(from))
                    {
                        continue;
                    }
                }

                switch ((string)message[0])
                {
                    case "join":
                        from.Actor = _nextActor++;
                        from.Send(new object[] { "welcome", from.Actor, ToTable(CurrentRoom.CustomProperties) });
                        SetPlayerCount();
                        break;
                    case "welcome":
                        LocalPlayer = new Player { ActorNumber = (int)message[1] };
                        CurrentRoom = new Room();
                        Merge((Hashtable)message[2]);
                        break;
                    case "players":
                        CurrentRoom.PlayerCount = (int)message[1];
                        break;
                    case "props":
                        Merge((Hashtable)message[1]);
                        // The master client passes a player's change on to the others.
                        if (IsMasterClient)
                        {
                            Broadcast(message, from);
                        }

                        break;
                    case "event":
                        Deliver(message);
                        if (IsMasterClient)
                        {
                            Broadcast(message, from);
                        }

                        break;
                    case "closed":
                        lock (Links)
                        {
                            Links.Remove(from);
                        }

                        if (!InRoom)
                        {
                            break;
                        }

                        if (IsMasterClient)
                        {
                            SetPlayerCount();
                        }
                        else
                        {
                            CurrentRoom = null;
                            LeftRoom?.Invoke();
                        }

                        break;
                }
            }
        }

        internal static void Broadcast(object[] message, Link except)
        {
            lock (Links)
            {
                foreach (var link in Links.Where(l => l != except))
                {
                    link.Send(message);
                }
            }
        }

        static void Deliver(object[] message) =>
            NetworkingClient.Raise(new EventData { Code = (byte)message[1], CustomData = message[2], Sender = (int)message[3] });

        static void Merge(Hashtable properties)
        {
            foreach (var pair in properties)
            {
                CurrentRoom.CustomProperties[pair.Key] = pair.Value;
            }
        }

        static Hashtable ToTable(Hashtable source)
        {
            var table = new Hashtable();
            foreach (var pair in source)
            {
                table[pair.Key] = pair.Value;
            }

            return table;
        }

        static void SetPlayerCount()
        {
            lock (Links)
            {
                CurrentRoom.PlayerCount = 1 + Links.Count(l => l.Actor > 0);
            }

            Broadcast(new object[] { "players", CurrentRoom.PlayerCount }, null);
        }

        static void EnsureHandler()
        {
            if (UnityEngine.Object.FindObjectsOfType<PhotonHandler>().Length == 0)
            {
                new GameObject("PhotonMono").AddComponent<PhotonHandler>();
            }
        }

        static Link Open(TcpClient client)
        {
            var link = new Link(client);
            lock (Links)
            {
                Links.Add(link);
            }

            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Inbox.Enqueue((link, (object[])link.Read()));
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    Inbox.Enqueue((link, new object[] { "closed" }));
                }
            }) { IsBackground = true }.Start();
            return link;
        }

        /// <summary>One TCP connection. Messages are length-prefixed and written with the codec below.</summary>
        internal sealed class Link
        {
            readonly BinaryReader _reader;
            readonly BinaryWriter _writer;

            public Link(TcpClient client)
            {
                Client = client;
                client.NoDelay = true;
                _reader = new BinaryReader(client.GetStream());
                _writer = new BinaryWriter(client.GetStream());
            }

            public TcpClient Client { get; }
            public int Actor;

            public void Send(object[] message)
            {
                var buffer = new MemoryStream();
                Codec.Write(new BinaryWriter(buffer), message);
                lock (_writer)
                {
                    try
                    {
                        _writer.Write((int)buffer.Length);
                        _writer.Write(buffer.ToArray());
                        _writer.Flush();
                    }
                    catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                    {
                        // The reader thread reports the closed link.
                    }
                }
            }

            public object Read()
            {
                var length = _reader.ReadInt32();
                return Codec.Read(new BinaryReader(new MemoryStream(_reader.ReadBytes(length))));
            }
        }
    }

    /// <summary>The types Photon can send: null, bool, byte, int, float, string, object[] and Hashtable.</summary>
    internal static class Codec
    {
        public static void Write(BinaryWriter w, object value)
        {
            switch (value)
            {
                case null: w.Write((byte)0); break;
                case bool b: w.Write((byte)1); w.Write(b); break;
                case byte b: w.Write((byte)2); w.Write(b); break;
                case int i: w.Write((byte)3); w.Write(i); break;
                case float f: w.Write((byte)4); w.Write(f); break;
                case string s: w.Write((byte)5); w.Write(s); break;
                case object[] array:
                    w.Write((byte)6);
                    w.Write(array.Length);
                    foreach (var item in array)
                    {
                        Write(w, item);
                    }

                    break;
                case Hashtable table:
                    w.Write((byte)7);
                    w.Write(table.Count);
                    foreach (var pair in table)
                    {
                        Write(w, pair.Key);
                        Write(w, pair.Value);
                    }

                    break;
                // Photon also serializes types such as short, long, double and typed arrays.
                // Anything outside this list throws here when sent.
                default: throw new NotSupportedException("Photon cannot send " + value.GetType().Name);
            }
        }

        public static object Read(BinaryReader r)
        {
            switch (r.ReadByte())
            {
                case 0: return null;
                case 1: return r.ReadBoolean();
                case 2: return r.ReadByte();
                case 3: return r.ReadInt32();
                case 4: return r.ReadSingle();
                case 5: return r.ReadString();
                case 6:
                    var array = new object[r.ReadInt32()];
                    for (var i = 0; i < array.Length; i++)
                    {
                        array[i] = Read(r);
                    }

                    return array;
                default:
                    var table = new Hashtable();
                    for (var n = r.ReadInt32(); n > 0; n--)
                    {
                        table[Read(r)] = Read(r);
                    }

                    return table;
            }
        }
    }

    /// <summary>Dispatches what arrived, once a frame on the main thread.</summary>
    public class PhotonHandler : MonoBehaviour
    {
        void Update() => PhotonNetwork.Dispatch();
    }

    public class PhotonView : MonoBehaviour
    {
        static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        int _viewId;

        public int OwnerActorNr { get; set; } = 1;

        public int ViewID
        {
            get => _viewId;
            set
            {
                _viewId = value;
                Views[value] = this;
            }
        }

        public static PhotonView Find(int viewID) => Views.TryGetValue(viewID, out var view) && view != null ? view : null;
    }
}
