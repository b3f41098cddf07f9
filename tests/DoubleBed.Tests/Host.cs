using System;
using System.IO;
using BepInEx;
using UnityEngine;

// The patches are process-wide, so no two tests run at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DoubleBed.Tests;

/// <summary>Plays the hosts' part for one test: an empty scene with the game's ZNetScene, and the
/// loader that loads the built plugin from a plugins folder; the console is kept as the log.</summary>
sealed class Host : IDisposable
{
	static readonly TextWriter s_console = Console.Out;

	public readonly StringWriter Log = new();
	public readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "doublebed-" + Guid.NewGuid().ToString("N"));
	public string ConfigFile => Path.Combine(ConfigFolder, DoubleBedPlugin.Guid + ".cfg");
	Chainloader m_loader;

	public Host()
	{
		Engine.Clear();
		Console.SetOut(Log);
		new GameObject("_ZNetScene").AddComponent<ZNetScene>();
	}

	public void Load() => m_loader = new Chainloader(AppContext.BaseDirectory, ConfigFolder);

	public void Unload()
	{
		m_loader?.Unload();
		m_loader = null;
	}

	/// <summary>The dragon bed prefab's own mesh, shared by every bed placed from it.</summary>
	public static Mesh DragonBedMesh =>
		ZNetScene.instance.GetPrefab("piece_bed02").GetComponent<WearNTear>().m_new.GetComponent<MeshFilter>().sharedMesh;

	public static GameObject Place(string prefab) => ZNetScene.instance.Place(prefab, new Vector3(3, 0, -2), Quaternion.Euler(0, 30, 0));

	public void Frames(int count, float step = 1f / 30f)
	{
		for (int i = 0; i < count; i++) Engine.Frame(step);
	}

	public void Dispose()
	{
		Unload();
		Engine.Clear();
		Console.SetOut(s_console);
		if (Directory.Exists(ConfigFolder)) Directory.Delete(ConfigFolder, true);
	}
}
