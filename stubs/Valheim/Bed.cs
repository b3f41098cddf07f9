// Stand-in for the game's beds and the pieces they are: Bed, the network view and its ZDO, the
// scene that places pieces from prefabs, and WearNTear. Bed's Awake, SetOwner, RPC_SetOwner,
// GetOwner, GetOwnerName and Interact hold exactly the instruction sites that the plugin rewrites.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Bed : MonoBehaviour
{
	public Transform m_spawnPoint;
	public float m_monsterCheckRadius = 20f;
	public Vector3 m_hoverOffset;
	public ZNetView m_nview;

	public void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		if (m_nview.GetZDO() == null)
			return;
		m_nview.Register<long, string>("SetOwner", RPC_SetOwner);
	}

	public string GetHoverText()
	{
		string owner = GetOwnerName();
		if (owner == "")
			return Localization.instance.Localize("Bed (unclaimed)\n[<color=yellow><b>$KEY_Use</b></color>] Claim");
		if (!IsMine())
			return owner + "'s bed";
		return Localization.instance.Localize(owner + "'s bed" + (IsCurrent() ? " (current)\n[<color=yellow><b>$KEY_Use</b></color>] Sleep"
			: "\n[<color=yellow><b>$KEY_Use</b></color>] Set spawn point"));
	}

	/// <summary>Claims an unowned bed, makes your own bed your spawn point, lies you down in your
	/// current one, and tells you whose bed another's is.</summary>
	public bool Interact(Humanoid human, bool repeat, bool alt)
	{
		if (repeat)
			return false;
		PlayerProfile profile = Game.instance.GetPlayerProfile();
		if (GetOwner() == 0)
		{
			SetOwner(profile.GetPlayerID(), profile.GetName());
			profile.SetCustomSpawnPoint(GetSpawnPoint());
			human.Message(MessageHud.MessageType.Center, "Spawn point set");
			return true;
		}
		if (!IsMine())
		{
			human.Message(MessageHud.MessageType.Center, GetOwnerName() + "'s bed");
			return false;
		}
		if (!IsCurrent())
		{
			profile.SetCustomSpawnPoint(GetSpawnPoint());
			human.Message(MessageHud.MessageType.Center, "Spawn point set");
			return true;
		}
		(human as Player)?.AttachStart(m_spawnPoint, gameObject);
		return false;
	}

	public bool IsMine() => Game.instance != null && GetOwner() == Game.instance.GetPlayerProfile().GetPlayerID();

	public bool IsCurrent()
	{
		PlayerProfile profile = Game.instance.GetPlayerProfile();
		return IsMine() && profile.HaveCustomSpawnPoint() && Vector3.Distance(GetSpawnPoint(), profile.GetCustomSpawnPoint()) < 0.05f;
	}

	public Vector3 GetSpawnPoint() => m_spawnPoint.position;

	public void SetOwner(long uid, string name)
	{
		m_nview.InvokeRPC("SetOwner", uid, name);
	}

	public void RPC_SetOwner(long sender, long uid, string name)
	{
		m_nview.GetZDO().Set(ZDOVars.s_owner, uid);
		m_nview.GetZDO().Set(ZDOVars.s_ownerName, name);
	}

	public long GetOwner()
	{
		return m_nview.GetZDO().GetLong(ZDOVars.s_owner);
	}

	public string GetOwnerName()
	{
		// An unclaimed bed has no name; the key is read again for the name itself.
		if (string.IsNullOrEmpty(m_nview.GetZDO().GetString(ZDOVars.s_ownerName)))
			return "";
		return m_nview.GetZDO().GetString(ZDOVars.s_ownerName);
	}
}

public static class ZDOVars
{
	public static readonly int s_owner = "owner".GetStableHashCode();
	public static readonly int s_ownerName = "ownerName".GetStableHashCode();
}

public static class StringExtensionMethods
{
	/// <summary>The same number for the same text in every process, unlike string.GetHashCode.</summary>
	public static int GetStableHashCode(this string text)
	{
		int hash = 5381;
		foreach (char c in text)
			hash = unchecked(hash * 33 ^ c);
		return hash;
	}
}

public static class Utils
{
	/// <summary>The prefab's name of a placed copy, without the "(Clone)" that Instantiate adds.</summary>
	public static string GetPrefabName(GameObject go)
	{
		int at = go.name.IndexOf("(Clone)", StringComparison.Ordinal);
		return at < 0 ? go.name : go.name.Substring(0, at);
	}
}

public static class ZDOMan
{
	static readonly long s_session = Environment.ProcessId * 1000L + 7;

	/// <summary>This machine's id, owner of the objects it creates.</summary>
	public static long GetSessionID() => s_session;
}

/// <summary>An object's networked values, by key.</summary>
public class ZDO
{
	readonly Dictionary<int, object> m_values = new();
	long m_owner = ZDOMan.GetSessionID();

	public void Set(int key, long value) => m_values[key] = value;
	public void Set(int key, string value) => m_values[key] = value;
	public long GetLong(int key, long fallback = 0) => m_values.TryGetValue(key, out object v) && v is long l ? l : fallback;
	public string GetString(int key, string fallback = "") => m_values.TryGetValue(key, out object v) && v is string s ? s : fallback;
	public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
	public void SetOwner(long uid) => m_owner = uid;
}

public class ZNetView : MonoBehaviour
{
	ZDO m_zdo;
	readonly Dictionary<string, Delegate> m_functions = new();

	public void Awake() => m_zdo = new ZDO();

	public ZDO GetZDO() => m_zdo;

	public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

	public void Register<T1, T2>(string name, Action<long, T1, T2> f) => m_functions[name] = f;

	public void Unregister(string name) => m_functions.Remove(name);

	/// <summary>Calls what is registered under the name, with this machine as the sender; the
	/// stand-in has one machine, so the call reaches the owner's handler at once.</summary>
	public void InvokeRPC(string name, params object[] parameters)
	{
		if (m_functions.TryGetValue(name, out Delegate f))
		{
			var args = new object[parameters.Length + 1];
			args[0] = ZDOMan.GetSessionID();
			parameters.CopyTo(args, 1);
			f.DynamicInvoke(args);
		}
	}

	public void OnDestroy() => m_zdo = null;
}

public class HitData { }

public class WearNTear : MonoBehaviour
{
	public ZNetView m_nview;
	public List<Collider> m_colliders;
	public GameObject m_new;
	public GameObject m_worn;
	public GameObject m_broken;

	public void Awake() => m_nview = GetComponent<ZNetView>();

	/// <summary>Removes the piece from the world.</summary>
	public void Destroy(HitData hitData = null, bool blockDrop = false)
	{
		ZNetScene.instance.Destroy(gameObject);
	}
}

/// <summary>Holds the prefabs, and places and removes pieces made from them.</summary>
public class ZNetScene : MonoBehaviour
{
	public static ZNetScene instance;

	readonly Dictionary<string, GameObject> m_prefabs = new();

	public void Awake()
	{
		instance = this;
		// Prefabs sit under an inactive holder, so they are never woken or found as scene objects.
		var holder = new GameObject("prefabs");
		holder.SetActive(false);
		holder.transform.SetParent(transform, false);
		foreach (GameObject prefab in Prefabs.Make(holder.transform))
			m_prefabs[prefab.name] = prefab;
	}

	public GameObject GetPrefab(string name) => m_prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;

	/// <summary>Builds a piece from its prefab where a player puts it.</summary>
	public GameObject Place(string prefab, Vector3 position, Quaternion rotation) =>
		Instantiate(GetPrefab(prefab), position, rotation);

	public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);

	public void OnDestroy()
	{
		if (instance == this) instance = null;
	}
}
