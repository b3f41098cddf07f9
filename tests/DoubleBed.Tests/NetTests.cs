/*
 * Tests the version handshake: a ZRpc on the far end of an in-memory socket pair plays the other
 * machine, announcing a version over "DoubleBed_Version", sending PeerInfo and recording any
 * "Error" call in m_error, where -1 means none. Exchange runs one engine frame for this ZNet, then
 * updates the bare ZRpc so replies reach it. Server tests set m_isServer before Connect.
 */
using UnityEngine;
using Xunit;

namespace DoubleBed.Tests;

/// <summary>Job 9: this process's ZNet at one end of a socket pair, a bare ZRpc at the other.</summary>
public sealed class NetTests : System.IDisposable
{
	readonly Host m_host = new();
	readonly ZNet m_net;
	MemorySocket m_here;
	ZRpc m_other;
	int m_error;

	public NetTests()
	{
		m_host.Load();
		m_net = new GameObject("ZNet").AddComponent<ZNet>();
		NewConnection();
	}

	void NewConnection()
	{
		(m_here, MemorySocket there) = MemorySocket.Pair("server.local", "client.local");
		m_other = new ZRpc(there);
		m_error = -1;
		m_other.Register<int>("Error", (_, error) => m_error = error);
	}

	public void Dispose() => m_host.Dispose();

	ZNetPeer Serve()
	{
		m_net.m_isServer = true;
		return m_net.Connect(m_here);
	}

	void Announce(string version)
	{
		var package = new ZPackage();
		package.Write(version);
		m_other.Invoke("DoubleBed_Version", package);
	}

	static ZPackage PeerInfo()
	{
		var info = new ZPackage();
		info.Write("Bjorn");
		return info;
	}

	void SendPeerInfo() => m_other.Invoke("PeerInfo", PeerInfo());

	void Exchange()
	{
		m_host.Frames(1);
		m_other.Update();
	}

	[Fact]
	public void ServerAdmitsAClientWithTheSameVersion()
	{
		ZNetPeer peer = Serve();
		Announce(DoubleBedPlugin.Version);
		SendPeerInfo();
		Exchange();
		Assert.Contains(peer, m_net.GetConnectedPeers());
		Assert.Equal(-1, m_error);
	}

	[Fact]
	public void ServerRefusesAnotherVersionAndTheOffSuffix()
	{
		// Both an older version and the own version with " (off)" appended are refused; each round
		// needs a new connection.
		foreach (string version in new[] { "0.9.0", DoubleBedPlugin.Version + " (off)" })
		{
			ZNetPeer peer = Serve();
			Announce(version);
			SendPeerInfo();
			Exchange();
			Assert.Equal((int)ZNet.ConnectionStatus.ErrorVersion, m_error);
			Assert.DoesNotContain(peer, m_net.GetConnectedPeers());
			NewConnection();
		}
	}

	[Fact]
	public void ServerTurnsAwayAClientWithoutThePlugin()
	{
		ZNetPeer peer = Serve();
		SendPeerInfo();
		Exchange();
		Assert.Contains("turned away client.local: no Double Dragon Bed 1.0.3", m_host.Log.ToString());
		Assert.Equal((int)ZNet.ConnectionStatus.ErrorVersion, m_error);
		Assert.DoesNotContain(peer, m_net.GetConnectedPeers());
	}

	[Fact]
	public void ClientHearingAnotherVersionEndsItsConnection()
	{
		// Not a server here, so this ZNet acts as the client.
		m_net.Connect(m_here);
		Announce("2.0.0");
		Exchange();
		Assert.Equal(ZNet.ConnectionStatus.ErrorVersion, ZNet.m_connectionStatus);
		Assert.False(m_here.IsConnected());
	}

	[Fact]
	public void ADisconnectForgetsTheAgreement()
	{
		ZNetPeer peer = Serve();
		Announce(DoubleBedPlugin.Version);
		Exchange();
		m_net.Disconnect(peer);
		// PeerInfo after the disconnect is turned away as though no version had been announced.
		m_net.RPC_PeerInfo(peer.m_rpc, PeerInfo());
		Assert.Contains("turned away", m_host.Log.ToString());
	}
}
