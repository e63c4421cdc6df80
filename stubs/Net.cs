// Stand-in for the game's networking, written from the plug-in's calls: packages, routed RPCs,
// ZNet with its peers, admin and ban lists. Not the game's network: peers talk over TCP on
// loopback, each frame a length-prefixed ZPackage whose first string names its kind.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public void Write(int v) => _writer.Write(v);
    public void Write(byte v) => _writer.Write(v);
    public void Write(bool v) => _writer.Write(v);
    public void Write(float v) => _writer.Write(v);
    public void Write(long v) => _writer.Write(v);
    public void Write(string v) => _writer.Write(v);

    public void Write(byte[] v)
    {
        _writer.Write(v.Length);
        _writer.Write(v);
    }

    public int ReadInt() => _reader.ReadInt32();
    public byte ReadByte() => _reader.ReadByte();
    public bool ReadBool() => _reader.ReadBoolean();
    public float ReadSingle() => _reader.ReadSingle();
    public long ReadLong() => _reader.ReadInt64();
    public string ReadString() => _reader.ReadString();

    public byte[] ReadByteArray()
    {
        int n = _reader.ReadInt32();
        if (n < 0 || n > _stream.Length - _stream.Position) throw new EndOfStreamException();
        return _reader.ReadBytes(n);
    }

    public byte[] GetArray() => _stream.ToArray();
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    public readonly long m_id = Random.Shared.NextInt64(1, long.MaxValue);
    // What the network does not carry yet: (target, method, package), handed on by tests.
    public readonly Queue<(long target, string method, ZPackage pkg)> m_pending = new Queue<(long, string, ZPackage)>();
    internal long m_serverPeerID;
    internal Action<long, string, ZPackage> m_network;
    private readonly Dictionary<string, Action<long, ZPackage>> _methods = new Dictionary<string, Action<long, ZPackage>>();

    public void Register<T>(string name, Action<long, T> f) where T : ZPackage
    {
        _methods[name] = (sender, pkg) => f(sender, (T)pkg);
    }

    // A package for this peer is handled at once; any other goes to the network.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, ZPackage pkg)
    {
        if (targetPeerID == m_id) HandleRoutedRPC(m_id, methodName, pkg);
        else if (m_network != null) m_network(targetPeerID, methodName, pkg);
        else m_pending.Enqueue((targetPeerID, methodName, pkg));
    }

    // Runs the method registered under that name, on a fresh copy of the package.
    public void HandleRoutedRPC(long sender, string methodName, ZPackage pkg)
    {
        if (_methods.TryGetValue(methodName, out Action<long, ZPackage> f)) f(sender, new ZPackage(pkg.GetArray()));
    }

    // The server's uid as a client learned it on connecting; 0 on the server itself.
    private long GetServerPeerID() => m_serverPeerID;
}

// One TCP connection; frames are read on a background thread and handled in ZNet.Update.
public class ZSocket
{
    internal readonly ConcurrentQueue<ZPackage> m_received = new ConcurrentQueue<ZPackage>();
    internal volatile bool m_closed;
    internal string m_hostName;
    private readonly TcpClient _client;

    public ZSocket(TcpClient client)
    {
        _client = client;
        if (client != null) new Thread(ReadLoop) { IsBackground = true }.Start();
    }

    public string GetHostName() => m_hostName;

    internal void Send(ZPackage pkg)
    {
        if (_client == null || m_closed) return;
        byte[] data = pkg.GetArray();
        try
        {
            lock (_client)
            {
                _client.GetStream().Write(BitConverter.GetBytes(data.Length));
                _client.GetStream().Write(data);
            }
        }
        catch (IOException) { m_closed = true; }
    }

    internal void Close()
    {
        m_closed = true;
        _client?.Close();
    }

    private void ReadLoop()
    {
        try
        {
            var reader = new BinaryReader(_client.GetStream());
            while (true) m_received.Enqueue(new ZPackage(reader.ReadBytes(reader.ReadInt32())));
        }
        catch (Exception) { }
        m_closed = true;
    }

    internal static ZPackage Frame(string kind, Action<ZPackage> write)
    {
        var pkg = new ZPackage();
        pkg.Write(kind);
        write(pkg);
        return pkg;
    }
}

public class ZRpc
{
    public readonly ZSocket m_socket;

    public ZRpc(ZSocket socket) { m_socket = socket; }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ZRpc m_rpc;
    public ZSocket m_socket;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // Set by the host before it creates ZNet: the role, the port, the world; a client's server, name and id.
    public static bool m_openServer;
    public static int m_port;
    public static string m_world = "", m_serverHost, m_playerName, m_hostName;

    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
    private readonly List<ZRpc> _connections = new List<ZRpc>();
    private TcpListener _listener;
    private ZSocket _server;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        ZRoutedRpc rpc = ZRoutedRpc.instance = new ZRoutedRpc();
        if (m_port == 0) return; // no network: packages wait in ZRoutedRpc.m_pending
        if (m_openServer)
        {
            _listener = new TcpListener(IPAddress.Loopback, m_port);
            _listener.Start();
            rpc.m_network = (target, method, pkg) => GetPeer(target)?.m_socket.Send(RoutedFrame(rpc.m_id, method, pkg));
            System.Console.WriteLine($"server: world '{m_world}' listening on 127.0.0.1:{m_port}");
            return;
        }
        _server = new ZSocket(new TcpClient(m_serverHost, m_port));
        _server.Send(ZSocket.Frame("peerinfo", p => { p.Write(rpc.m_id); p.Write(m_playerName); p.Write(m_hostName); }));
        rpc.m_network = (target, method, pkg) => _server.Send(RoutedFrame(target, method, pkg));
    }

    private static ZPackage RoutedFrame(long peer, string method, ZPackage pkg) =>
        ZSocket.Frame("rpc", p => { p.Write(peer); p.Write(method); p.Write(pkg.GetArray()); });

    // Handles what arrived since the last frame, on the main thread.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (_listener != null)
        {
            while (_listener.Pending()) _connections.Add(new ZRpc(new ZSocket(_listener.AcceptTcpClient())));
            foreach (ZRpc rpc in _connections.ToArray())
            {
                while (rpc.m_socket.m_received.TryDequeue(out ZPackage pkg))
                {
                    string kind = pkg.ReadString();
                    ZNetPeer peer = GetPeer(rpc);
                    if (kind == "peerinfo") RPC_PeerInfo(rpc, pkg);
                    else if (kind == "rpc" && peer != null && pkg.ReadLong() == ZRoutedRpc.instance.m_id)
                        ZRoutedRpc.instance.HandleRoutedRPC(peer.m_uid, pkg.ReadString(), new ZPackage(pkg.ReadByteArray()));
                }
                if (rpc.m_socket.m_closed)
                {
                    _connections.Remove(rpc);
                    if (GetPeer(rpc) is ZNetPeer gone) Drop(gone, null);
                }
            }
        }
        if (_server == null) return;
        while (_server.m_received.TryDequeue(out ZPackage pkg))
        {
            string kind = pkg.ReadString();
            if (kind == "serverinfo")
            {
                ZRoutedRpc.instance.m_serverPeerID = pkg.ReadLong();
                m_world = pkg.ReadString();
                System.Console.WriteLine($"client: connected to world '{m_world}'");
            }
            else if (kind == "rpc") ZRoutedRpc.instance.HandleRoutedRPC(ZRoutedRpc.instance.m_serverPeerID, SkipLong(pkg).ReadString(), new ZPackage(pkg.ReadByteArray()));
            else if (kind == "disconnect") Leave(pkg.ReadString());
        }
        if (_server.m_closed) Leave("connection lost");
    }

    private static ZPackage SkipLong(ZPackage pkg)
    {
        pkg.ReadLong();
        return pkg;
    }

    private static void Leave(string reason)
    {
        System.Console.WriteLine("client: disconnected (" + reason + ")");
        // A lost or refused connection ends the whole process here, unlike the game, which returns
        // to the main menu.
        Environment.Exit(0);
    }

    // The server learns a peer's uid, player name and host; a banned one is refused.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) _peers.Add(peer = new ZNetPeer { m_rpc = rpc, m_socket = rpc.m_socket });
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        peer.m_socket.m_hostName = pkg.ReadString();
        if (IsListed("bannedlist.txt", peer.m_playerName) || IsListed("bannedlist.txt", peer.m_socket.m_hostName))
        {
            Drop(peer, "banned");
            return;
        }
        peer.m_socket.Send(ZSocket.Frame("serverinfo", p => { p.Write(ZRoutedRpc.instance.m_id); p.Write(m_world); }));
        System.Console.WriteLine($"server: {peer.m_playerName} ({peer.m_socket.m_hostName}) connected as peer {peer.m_uid}");
    }

    public bool IsServer() => m_openServer;

    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(_peers);

    public ZNetPeer GetPeer(long uid) => _peers.FirstOrDefault(p => p.m_uid == uid);

    public ZNetPeer GetPeer(ZRpc rpc) => _peers.FirstOrDefault(p => p.m_rpc == rpc);

    public string GetWorldName() => m_world;

    public bool IsAdmin(string hostName) => IsListed("adminlist.txt", hostName);

    public void Ban(string user)
    {
        File.AppendAllText("bannedlist.txt", user + Environment.NewLine);
        foreach (ZNetPeer p in Named(user)) Drop(p, "banned");
    }

    public void Kick(string user)
    {
        foreach (ZNetPeer p in Named(user)) InternalKick(p);
    }

    private void InternalKick(ZNetPeer peer) => Drop(peer, "kicked");

    private ZNetPeer[] Named(string user) =>
        _peers.Where(p => p.m_playerName == user || p.m_socket.GetHostName() == user).ToArray();

    // Disconnects the peer; a null reason means the connection is already gone.
    private void Drop(ZNetPeer peer, string reason)
    {
        _peers.Remove(peer);
        if (reason != null) peer.m_socket.Send(ZSocket.Frame("disconnect", p => p.Write(reason)));
        peer.m_socket.Close();
        System.Console.WriteLine($"server: {peer.m_playerName} disconnected ({reason ?? "connection lost"})");
    }

    private static bool IsListed(string file, string name) =>
        !string.IsNullOrEmpty(name) && File.Exists(file) && File.ReadAllLines(file).Any(l => l.Trim() == name);
}
