// Stand-in for the game's networking: ZNet, its peers, RPCs over a socket, and ZPackage, the byte
// buffer every call travels in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream, Encoding.UTF8, true);
        _reader = new BinaryReader(_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        _writer.Write(data);
        SetPos(0);
    }

    public void Write(int data) => _writer.Write(data);

    public void Write(bool data) => _writer.Write(data);

    public void Write(float data) => _writer.Write(data);

    public void Write(string data) => _writer.Write(data ?? string.Empty);

    public void Write(byte[] array)
    {
        _writer.Write(array.Length);
        _writer.Write(array);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public int ReadInt() => _reader.ReadInt32();

    public bool ReadBool() => _reader.ReadBoolean();

    public float ReadSingle() => _reader.ReadSingle();

    public string ReadString() => _reader.ReadString();

    public byte[] ReadByteArray() => _reader.ReadBytes(_reader.ReadInt32());

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] GetArray() => _stream.ToArray();

    public void SetPos(int pos) => _stream.Position = pos;
}

/// <summary>A connection's byte stream, one package at a time.</summary>
public interface ISocket
{
    bool IsConnected();

    void Send(ZPackage pkg);

    /// <summary>The next package received, or null when none is waiting.</summary>
    ZPackage Recv();

    string GetHostName();

    void Close();
}

/// <summary>A TCP connection; each package goes as its length, then its bytes. Never blocks on receive.</summary>
public class ZSocket : ISocket
{
    private readonly TcpClient _client;
    private readonly List<byte> _received = new List<byte>();
    private bool _closed;

    public ZSocket(TcpClient client)
    {
        _client = client;
        _client.NoDelay = true;
    }

    public bool IsConnected() => !_closed;

    public void Send(ZPackage pkg)
    {
        if (_closed) return;
        byte[] data = pkg.GetArray();
        try
        {
            _client.GetStream().Write(BitConverter.GetBytes(data.Length));
            _client.GetStream().Write(data);
        }
        catch (Exception ex) when (ex is IOException || ex is SocketException || ex is InvalidOperationException)
        {
            _closed = true;
        }
    }

    public ZPackage Recv()
    {
        try
        {
            while (!_closed && _client.Available > 0)
            {
                byte[] buffer = new byte[_client.Available];
                _received.AddRange(buffer.AsSpan(0, _client.GetStream().Read(buffer)).ToArray());
            }
            // Readable with nothing to read: the other side closed the connection.
            if (!_closed && _client.Client.Poll(0, SelectMode.SelectRead) && _client.Available == 0) _closed = true;
        }
        catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
        {
            _closed = true;
        }
        if (_received.Count < 4) return null;
        int length = BitConverter.ToInt32(_received.GetRange(0, 4).ToArray());
        if (_received.Count < 4 + length) return null;
        ZPackage pkg = new ZPackage(_received.GetRange(4, length).ToArray());
        _received.RemoveRange(0, 4 + length);
        return pkg;
    }

    public string GetHostName() => ((IPEndPoint)_client.Client.RemoteEndPoint).Address.ToString();

    public void Close()
    {
        _closed = true;
        _client.Close();
    }
}

/// <summary>Remote calls over one socket: a call is its name's hash and its arguments in a package.</summary>
public class ZRpc
{
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> _functions = new Dictionary<int, Action<ZRpc, ZPackage>>();
    private readonly ISocket _socket;

    public ZRpc(ISocket socket)
    {
        _socket = socket;
    }

    public void Register<T>(string name, Action<ZRpc, T> f) => _functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc, (T)Read(pkg, typeof(T)));

    public void Invoke(string name, params object[] parameters)
    {
        if (!_socket.IsConnected()) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(name.GetStableHashCode());
        foreach (object p in parameters) Write(pkg, p);
        _socket.Send(pkg);
    }

    /// <summary>Runs the handler of each package received; a call with no handler is dropped.</summary>
    public void Update()
    {
        for (ZPackage pkg = _socket.Recv(); pkg != null; pkg = _socket.Recv())
            if (_functions.TryGetValue(pkg.ReadInt(), out Action<ZRpc, ZPackage> f)) f(this, pkg);
    }

    private static void Write(ZPackage pkg, object p)
    {
        switch (p)
        {
            case int i: pkg.Write(i); break;
            case bool b: pkg.Write(b); break;
            case float f: pkg.Write(f); break;
            case string s: pkg.Write(s); break;
            case byte[] a: pkg.Write(a); break;
            case ZPackage z: pkg.Write(z); break;
            // This stub throws for every type not listed above, including long and Vector3, which
            // the game's ZRpc can send.
            default: throw new ArgumentException($"ZRpc cannot send {p?.GetType().Name ?? "null"}");
        }
    }

    private static object Read(ZPackage pkg, Type type)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        throw new ArgumentException($"ZRpc cannot receive {type.Name}");
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public string m_playerName = string.Empty;

    public ZNetPeer(ISocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }

    public bool m_isServer = true;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    /// <summary>Host names of the admins, one a line in adminlist.txt of the server's folder.</summary>
    public List<string> m_adminList = new List<string>();

    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorVersion,
        ErrorDisconnected,
    }

    private TcpListener _listener;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>Accepts clients on that port of the loopback address.</summary>
    public void StartServer(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Console.WriteLine($"[ZNet] Server listening on {_listener.LocalEndpoint}");
    }

    /// <summary>Connects to a server and introduces this client with its PeerInfo.</summary>
    public void Connect(string host, int port)
    {
        TcpClient client = new TcpClient();
        try
        {
            client.Connect(host, port);
        }
        catch (SocketException ex)
        {
            Console.WriteLine($"[ZNet] Could not connect to {host}:{port}: {ex.Message}");
            return;
        }
        ZNetPeer peer = new ZNetPeer(new ZSocket(client));
        OnNewConnection(peer);
        peer.m_rpc.Invoke("PeerInfo", PeerInfo());
    }

    /// <summary>New connections, then what each peer sent, in the world loop; a lost server shuts the client down.</summary>
    private void Update()
    {
        while (_listener != null && _listener.Pending()) OnNewConnection(new ZNetPeer(new ZSocket(_listener.AcceptTcpClient())));
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
            if (peer.m_socket.IsConnected() || !m_peers.Contains(peer)) continue;
            Console.WriteLine(IsServer() ? $"[ZNet] Client {peer.m_playerName} disconnected" : "[ZNet] Connection to the server lost");
            if (IsServer()) Disconnect(peer);
            else Shutdown();
        }
    }

    public bool IsServer() => m_isServer;

    private bool ListContainsId(List<string> list, string id) => list.Contains(id);

    /// <summary>A connection opened: the game's own calls are registered on it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<int>("Error", RPC_Error);
    }

    /// <summary>The server accepts the peer and answers with its own; the client is then connected.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_playerName = pkg.ReadString();
        // This stub accepts any peer that sends its info. The game's server checks the peer's
        // version and password first and can answer with an error instead.
        if (IsServer())
        {
            Console.WriteLine($"[ZNet] Client {peer.m_playerName} connected from {peer.m_socket.GetHostName()}");
            rpc.Invoke("PeerInfo", PeerInfo());
        }
        else
        {
            Console.WriteLine($"[ZNet] Connected to server {peer.m_playerName}");
        }
    }

    private void RPC_Error(ZRpc rpc, int error)
    {
        Console.WriteLine($"[ZNet] Connection failed: {(ConnectionStatus)error}");
        Shutdown();
    }

    internal ZPackage PeerInfo()
    {
        ZPackage pkg = new ZPackage();
        pkg.Write((IsServer() ? "server " : "player ") + Environment.ProcessId);
        return pkg;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (peer == null) return;
        peer.m_socket.Close();
        m_peers.Remove(peer);
    }

    /// <summary>Closes every connection.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
        _listener?.Stop();
        _listener = null;
    }
}
