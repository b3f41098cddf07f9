// Stand-in for the game's players and what surrounds them: Game with the local profile, Player
// (a Humanoid) lying in beds, messages, input, localization of key names, and the game camera.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class PlayerProfile
{
	readonly long m_playerID;
	readonly string m_playerName;
	Vector3? m_customSpawnPoint;

	public PlayerProfile(long id, string name)
	{
		m_playerID = id;
		m_playerName = name;
	}

	public long GetPlayerID() => m_playerID;
	public string GetName() => m_playerName;
	public void SetCustomSpawnPoint(Vector3 point) => m_customSpawnPoint = point;
	public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;
	public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
	public void ClearCustomSpawnPoint() => m_customSpawnPoint = null;
}

public class Game
{
	public static Game instance;

	PlayerProfile m_profile;

	public Game(PlayerProfile profile)
	{
		m_profile = profile;
		instance = this;
	}

	public PlayerProfile GetPlayerProfile() => m_profile;

	/// <summary>Makes another profile the local one, so that players can take turns at one machine.</summary>
	public void SetPlayerProfile(PlayerProfile profile) => m_profile = profile;

	/// <summary>Clears the profile's spawn point where it is that point.</summary>
	public void RemoveCustomSpawnPoint(Vector3 point)
	{
		if (m_profile.HaveCustomSpawnPoint() && Vector3.Distance(m_profile.GetCustomSpawnPoint(), point) < 0.05f)
			m_profile.ClearCustomSpawnPoint();
	}
}

public class MessageHud
{
	public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Humanoid : MonoBehaviour
{
	public readonly List<string> m_messages = new();

	/// <summary>Keeps and prints what the player is told.</summary>
	public void Message(MessageHud.MessageType type, string text)
	{
		m_messages.Add(text);
		System.Console.WriteLine($"[{type} to {name}] {text}");
	}
}

public class VisEquipment : MonoBehaviour
{
	public GameObject m_hairItemInstance;
	public GameObject m_beardItemInstance;
	public GameObject m_helmetItemInstance;
}

public class Player : Humanoid
{
	static readonly List<Player> s_players = new();

	public GameObject m_visual;
	public VisEquipment m_visEquipment;
	string m_playerName;
	Transform m_attachPoint;
	GameObject m_attachColliderRoot;

	/// <summary>Makes a player with its visual, bones and gear, standing at the origin.</summary>
	public static Player Create(string name)
	{
		var go = new GameObject(name);
		go.SetActive(false);
		var player = go.AddComponent<Player>();
		player.m_playerName = name;
		player.m_visual = Prefabs.Body(go.transform);
		player.m_visEquipment = player.m_visual.GetComponent<VisEquipment>();
		go.SetActive(true);
		return player;
	}

	public static List<Player> GetAllPlayers() => s_players;

	public void Awake() => s_players.Add(this);

	public void OnDestroy() => s_players.Remove(this);

	public string GetPlayerName() => m_playerName;

	public bool InBed() => m_attachPoint != null;

	public GameObject GetAttachColliderRoot() => m_attachColliderRoot;

	/// <summary>Lies down at the point: the visual lies on its back along the point's z, head toward -z.</summary>
	public void AttachStart(Transform point, GameObject colliderRoot)
	{
		m_attachPoint = point;
		m_attachColliderRoot = colliderRoot;
		transform.SetPositionAndRotation(point.position, point.rotation);
		Prefabs.Lie(m_visual.transform, true);
	}

	/// <summary>Gets up, standing where the bed point was.</summary>
	public void AttachStop()
	{
		m_attachPoint = null;
		m_attachColliderRoot = null;
		Prefabs.Lie(m_visual.transform, false);
	}
}

public static class ZInput
{
	public static bool s_nonClassic;
	public static bool s_gamepadActive;

	public static bool IsNonClassicFunctionality() => s_nonClassic;
	public static bool IsGamepadActive() => s_gamepadActive;
}

public class Localization
{
	public static readonly Localization instance = new();

	static readonly Dictionary<string, (string keyboard, string gamepad)> s_keys = new()
	{
		["Use"] = ("E", "A"),
		["AltPlace"] = ("Left Shift", "LB"),
		["AltKeys"] = ("Left Alt", "LT"),
	};

	/// <summary>Replaces each $KEY_ token by the name of its key, on the gamepad when one is active.</summary>
	public string Localize(string text) => Regex.Replace(text, @"\$KEY_(\w+)", m =>
		s_keys.TryGetValue(m.Groups[1].Value, out var key) ? (ZInput.IsGamepadActive() ? key.gamepad : key.keyboard) : m.Value);
}

public class GameCamera : MonoBehaviour
{
	public static GameCamera instance;

	public void Awake() => instance = this;

	public void OnDestroy()
	{
		if (instance == this) instance = null;
	}
}
