// Stand-in for the game's network: packages, an in-memory socket pair, RPC over a socket, and ZNet
// as a server or a client with the game's own handshake (ServerHandshake, ClientHandshake, then
// PeerInfo from the client). Messages are handled in the order they were sent.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ZPackage
{
	readonly MemoryStream m_stream;
	readonly BinaryWriter m_writer;
	readonly BinaryReader m_reader;

	public ZPackage() : this(new byte[0]) { }

	public ZPackage(byte[] data)
	{
		m_stream = new MemoryStream();
		m_stream.Write(data);
		m_stream.Position = 0;
		m_writer = new BinaryWriter(m_stream);
		m_reader = new BinaryReader(m_stream);
	}

	public byte[] GetArray() => m_stream.ToArray();

	// Writing appends after what was written; reading goes on from where the last read stopped.
	long m_read;

	void Append(Action write)
	{
		m_stream.Seek(0, SeekOrigin.End);
		write();
	}

	T Take<T>(Func<T> read)
	{
		m_stream.Position = m_read;
		T value = read();
		m_read = m_stream.Position;
		return value;
	}

	public void Write(string value) => Append(() => m_writer.Write(value));
	public void Write(int value) => Append(() => m_writer.Write(value));
	public void Write(long value) => Append(() => m_writer.Write(value));
	public void Write(ZPackage value) => Append(() => { byte[] bytes = value.GetArray(); m_writer.Write(bytes.Length); m_writer.Write(bytes); });

	public string ReadString() => Take(m_reader.ReadString);
	public int ReadInt() => Take(m_reader.ReadInt32);
	public long ReadLong() => Take(m_reader.ReadInt64);
	public ZPackage ReadPackage() => Take(() => new ZPackage(m_reader.ReadBytes(m_reader.ReadInt32())));
}

public interface ISocket
{
	void Send(ZPackage package);
	/// <summary>The next package the other end sent, or null when none is waiting.</summary>
	ZPackage Recv();
	bool IsConnected();
	void Close();
	string GetHostName();
}

/// <summary>One end of an in-memory connection; each end reads in order what the other sent.</summary>
public class MemorySocket : ISocket
{
	readonly Queue<byte[]> m_inbox = new();
	readonly string m_otherName;
	MemorySocket m_other;
	bool m_closed;

	MemorySocket(string otherName) => m_otherName = otherName;

	public static (MemorySocket, MemorySocket) Pair(string firstName, string secondName)
	{
		MemorySocket first = new(secondName), second = new(firstName);
		first.m_other = second;
		second.m_other = first;
		return (first, second);
	}

	public void Send(ZPackage package)
	{
		if (IsConnected()) m_other.m_inbox.Enqueue(package.GetArray());
	}

	public ZPackage Recv() => m_inbox.Count > 0 ? new ZPackage(m_inbox.Dequeue()) : null;

	public bool IsConnected() => !m_closed && !m_other.m_closed;

	public void Close() => m_closed = true;

	public string GetHostName() => m_otherName;
}

public class ZRpc
{
	readonly ISocket m_socket;
	readonly Dictionary<int, Action<ZPackage>> m_functions = new();

	public ZRpc(ISocket socket) => m_socket = socket;

	public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = _ => f(this);

	public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = p => f(this, Read<T>(p));

	static T Read<T>(ZPackage p) => (T)(typeof(T) == typeof(int) ? p.ReadInt() : typeof(T) == typeof(long) ? p.ReadLong()
		: typeof(T) == typeof(string) ? p.ReadString() : (object)p.ReadPackage());

	/// <summary>Sends the name's stable hash and the parameters.</summary>
	public void Invoke(string name, params object[] parameters)
	{
		var package = new ZPackage();
		package.Write(name.GetStableHashCode());
		foreach (object p in parameters)
		{
			switch (p)
			{
				case int i: package.Write(i); break;
				case long l: package.Write(l); break;
				case string s: package.Write(s); break;
				case ZPackage z: package.Write(z); break;
				default: throw new ArgumentException("cannot send " + p?.GetType());
			}
		}
		m_socket.Send(package);
	}

	/// <summary>Handles what arrived, in order; a name that nothing registered is ignored.</summary>
	public void Update()
	{
		for (ZPackage package = m_socket.Recv(); package != null; package = m_socket.Recv())
		{
			if (m_functions.TryGetValue(package.ReadInt(), out Action<ZPackage> f)) f(package);
		}
	}
}

public class ZNetPeer
{
	public ISocket m_socket;
	public ZRpc m_rpc;
	public string m_playerName = "";

	public ZNetPeer(ISocket socket)
	{
		m_socket = socket;
		m_rpc = new ZRpc(socket);
	}
}

public class ZNet : MonoBehaviour
{
	public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected }

	public static ZNet instance;
	public static ConnectionStatus m_connectionStatus = ConnectionStatus.None;

	public bool m_isServer;
	readonly List<ZNetPeer> m_peers = new();
	readonly List<ZNetPeer> m_connected = new();

	public void Awake()
	{
		instance = this;
		m_connectionStatus = ConnectionStatus.None;
	}

	public void OnDestroy()
	{
		if (instance == this) instance = null;
	}

	public bool IsServer() => m_isServer;

	public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);

	/// <summary>The peers the server admitted after their PeerInfo.</summary>
	public List<ZNetPeer> GetConnectedPeers() => m_connected;

	/// <summary>A connection made, from either end: its peer starts the handshake.</summary>
	public ZNetPeer Connect(ISocket socket)
	{
		var peer = new ZNetPeer(socket);
		if (!m_isServer) m_connectionStatus = ConnectionStatus.Connecting;
		OnNewConnection(peer);
		return peer;
	}

	public void OnNewConnection(ZNetPeer peer)
	{
		m_peers.Add(peer);
		if (m_isServer)
		{
			peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
			peer.m_rpc.Register("ServerHandshake", rpc => rpc.Invoke("ClientHandshake"));
			return;
		}
		peer.m_rpc.Register<int>("Error", RPC_Error);
		peer.m_rpc.Register("ClientHandshake", RPC_ClientHandshake);
		peer.m_rpc.Invoke("ServerHandshake");
	}

	void RPC_ClientHandshake(ZRpc rpc)
	{
		var info = new ZPackage();
		info.Write(Game.instance != null ? Game.instance.GetPlayerProfile().GetName() : "");
		rpc.Invoke("PeerInfo", info);
	}

	public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
	{
		ZNetPeer peer = GetPeer(rpc);
		if (peer == null) return;
		peer.m_playerName = pkg.ReadString();
		m_connected.Add(peer);
	}

	void RPC_Error(ZRpc rpc, int error) => m_connectionStatus = (ConnectionStatus)error;

	public void Disconnect(ZNetPeer peer)
	{
		peer.m_socket.Close();
		m_peers.Remove(peer);
		m_connected.Remove(peer);
	}

	/// <summary>Handles what each peer sent; a client in an error state ends its connection, and a
	/// closed connection is forgotten.</summary>
	public void Update()
	{
		foreach (ZNetPeer peer in m_peers.ToArray())
		{
			peer.m_rpc.Update();
			bool failed = !m_isServer && m_connectionStatus >= ConnectionStatus.ErrorVersion;
			if (failed || !peer.m_socket.IsConnected()) Disconnect(peer);
		}
	}
}
