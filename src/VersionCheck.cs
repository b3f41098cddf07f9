/*
 * Handles a version handshake. Every new connection registers the version RPC and sends Announced,
 * and OnVersion records any peer whose string matches exactly. On the server, a peer's info is
 * refused unless its rpc was recorded first, so the version message must arrive before the peer
 * info. A client that gets a mismatch sets the error status itself. Disconnect drops the peer from
 * the set.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace DoubleBed;

internal static class VersionCheck
{
    const string Rpc = "DoubleBed_Version";

    public static string Announced = DoubleBedPlugin.Version;

    static readonly HashSet<ZRpc> s_agreed = new();

    /// <summary>
    /// Patches only the classes nested here, so the handshake runs even while the bed patches stay
    /// off.
    /// </summary>
    public static void PatchOnly(Harmony harmony)
    {
        foreach (Type type in typeof(VersionCheck).GetNestedTypes(AccessTools.all))
        {
            if (type.IsDefined(typeof(HarmonyPatch), false))
                harmony.CreateClassProcessor(type).Patch();
        }
    }

    static void OnVersion(ZRpc rpc, ZPackage package)
    {
        string theirs = package.ReadString();
        // Exact string match, so "1.0.3" and "1.0.3 (off)" do not agree.
        if (theirs == Announced)
        {
            s_agreed.Add(rpc);
            return;
        }
        DoubleBedPlugin.Log.LogWarning($"Double Dragon Bed {theirs} on the other side, {Announced} here: not compatible");
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
            return;
        }
        if (ZNet.instance != null)
            ZNet.m_connectionStatus = ZNet.ConnectionStatus.ErrorVersion;
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
    static class ZNet_OnNewConnection
    {
        static void Postfix(ZNetPeer peer)
        {
            peer.m_rpc.Register<ZPackage>(Rpc, OnVersion);
            ZPackage package = new ZPackage();
            package.Write(Announced);
            peer.m_rpc.Invoke(Rpc, package);
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
    static class ZNet_RPC_PeerInfo
    {
        static bool Prefix(ZNet __instance, ZRpc rpc)
        {
            // Clients and agreed peers go on; any other peer gets a version error, and the game's
            // handling is skipped.
            if (!__instance.IsServer() || s_agreed.Contains(rpc))
                return true;
            ZNetPeer peer = __instance.GetPeer(rpc);
            DoubleBedPlugin.Log.LogWarning($"turned away {peer?.m_socket?.GetHostName()}: no Double Dragon Bed {Announced}");
            rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
            return false;
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
    static class ZNet_Disconnect
    {
        static void Prefix(ZNetPeer peer)
        {
            // Removing the peer keeps the set from holding closed connections.
            if (peer?.m_rpc != null)
                s_agreed.Remove(peer.m_rpc);
        }
    }
}
