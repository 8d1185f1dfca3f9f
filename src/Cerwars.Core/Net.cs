/*
 * Connects a game World to peers over UDP, either as the host that runs the World or as a player
 * that joins one. The host constructor only opens the port. Each host Update drains incoming
 * datagrams, routes them by session to a peer's ReliableChannel, and turns an unknown Hello into a
 * new peer that gets a worm and a Welcome. It then sends every peer the changed terrain tiles and
 * a state snapshot. The joining constructor makes one channel to the server. Its Update resends
 * Hello until a Welcome has built World, then sends input with a rising sequence number. Callers
 * supply the time for every call.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Cerwars;

/// <summary>Joins ReliableChannel and Wire to a UDP socket: hosts a World for its peers, or joins one. Polled; time is passed in.</summary>
public sealed class Net : IDisposable
{
    /// <summary>
    /// Host-side record of one joined player: its channel, its worm, and the tile hashes and map
    /// revision it was last sent.
    /// </summary>
    sealed class Peer
    {
        public ReliableChannel Channel;
        public Worm Worm;
        public uint[] Hashes;
        public int Revision;
    }

    public World World;
    public int Player;
    readonly UdpClient udp;
    readonly Dictionary<ulong, Peer> peers = new();
    readonly ReliableChannel channel;
    readonly IPEndPoint server;
    readonly byte[] hello;
    uint seq;

    public int Port => ((IPEndPoint)udp.Client.LocalEndPoint).Port;

    public Net(World world, int port)
    {
        World = world;
        udp = new UdpClient(port);
    }

    public Net(string host, int port, string name, double time)
    {
        udp = new UdpClient(0);
        // Only the first IPv4 address the name resolves to is used.
        server = new IPEndPoint(Array.Find(Dns.GetHostAddresses(host), a => a.AddressFamily == AddressFamily.InterNetwork), port);
        // The host tells its peers apart by this random session, not by the sender's address.
        var session = (ulong)Random.Shared.NextInt64();
        // Snapshots that arrive before the Welcome are dropped, because World is still null until
        // Message reads the Welcome.
        channel = new ReliableChannel(session, b => udp.Send(b, b.Length, server), time) { OnMessage = Message, OnSnapshot = b => { if (World != null) Wire.ApplyState(World, b); } };
        var bytes = Encoding.UTF8.GetBytes(name);
        // Built once and sent raw each frame by Update until a World exists. Its payload is the
        // name in UTF-8.
        hello = ReliableChannel.Envelope(session, ReliableChannel.Hello, 0, 0, 0, 1, bytes, 0, bytes.Length);
    }

    void Receive(double time)
    {
        while (udp.Available > 0)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            var d = udp.Receive(ref from);
            // Datagrams that fail the header check are skipped before any routing.
            if (!ReliableChannel.Header(d, out var session, out var kind)) continue;
            // A joined Net has a single channel, so every valid datagram goes to it. On the host,
            // a known session goes to its peer, and only a Hello from an unknown session creates
            // one.
            if (channel != null) channel.Receive(d, time);
            else if (peers.TryGetValue(session, out var peer)) peer.Channel.Receive(d, time);
            else if (kind == ReliableChannel.Hello) Join(session, from, Encoding.UTF8.GetString(d, 25, d.Length - 25), time);
        }
    }

    void Join(ulong session, IPEndPoint from, string name, double time)
    {
        // The hashes and revision are taken now, matching the map the Welcome carries, so later
        // Tiles messages hold only what changed after joining.
        var peer = new Peer { Worm = World.Add(name, false, 0), Hashes = Wire.TileHashes(World.Map), Revision = World.Map.Revision };
        peer.Channel = new ReliableChannel(session, b => udp.Send(b, b.Length, from), time)
        {
            OnMessage = bytes => Wire.Read(bytes, b =>
            {
                // Skips the kind byte and the sequence number; only the control itself is kept,
                // and it replaces the worm's input.
                b.ReadByte();
                b.ReadUInt32();
                peer.Worm.Input = Wire.ReadInput(b);
            })
        };
        peer.Channel.Send(Wire.Welcome(World, peer.Worm.Id));
        peers.Add(session, peer);
    }

    /// <summary>The host's frame: new terrain and a snapshot to every peer; a peer that timed out is dropped.</summary>
    public void Update(double time)
    {
        Receive(time);
        // With no peers, no state is built, but Receive above still runs so a Hello can add the
        // first peer.
        if (peers.Count == 0) return;
        // The snapshot is encoded once and shared by all peers this frame.
        var state = Wire.State(World);
        // The loop runs over a copy because a timed-out peer is removed from the dictionary inside
        // it.
        foreach (var peer in new List<Peer>(peers.Values))
        {
            if (peer.Revision != World.Map.Revision)
            {
                // The out argument replaces the peer's hashes, so the next diff is taken against
                // what was just sent.
                peer.Channel.Send(Wire.Tiles(World.Map, peer.Hashes, out peer.Hashes));
                peer.Revision = World.Map.Revision;
            }
            // The tick travels with the snapshot so the receiver can ignore older ones.
            peer.Channel.SendSnapshot(state, (uint)World.Tick);
            peer.Channel.Pump(time);
            if (!peer.Channel.TimedOut) continue;
            // The worm stays in the World and is only marked disconnected.
            peer.Worm.Connected = false;
            peers.Remove(peer.Channel.Session);
        }
    }

    /// <summary>The joined side's frame: Hello until the Welcome has come, then this player's control.</summary>
    public void Update(Control control, double time)
    {
        Receive(time);
        // Until the Welcome arrives there is no channel traffic to pump data through, so the bare
        // Hello is sent again every frame.
        if (World == null) udp.Send(hello, hello.Length, server);
        else channel.Send(Wire.Input(control, seq++));
        channel.Pump(time);
    }

    void Message(byte[] bytes)
    {
        Wire.Read(bytes, b =>
        {
            var kind = (MessageKind)b.ReadByte();
            // The Welcome builds a new World and sets this player's worm index. Tiles messages
            // patch that World's map afterwards.
            if (kind == MessageKind.Welcome) World = Wire.ReadWelcome(b, out Player);
            else if (kind == MessageKind.Tiles) Wire.ApplyTiles(World, b);
        }, compressed: true);
    }

    public void Dispose()
    {
        udp.Dispose();
    }
}
