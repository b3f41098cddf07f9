// Stand-in for the mod loader: it loads each DLL of a plugins folder, puts each [BepInPlugin]
// class on a GameObject of its own with its Config, Logger and Info set before the engine calls
// its Awake, and destroys those objects when it unloads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BepInPlugin : Attribute
	{
		public string GUID { get; }
		public string Name { get; }
		public string Version { get; }

		public BepInPlugin(string guid, string name, string version)
		{
			GUID = guid;
			Name = name;
			Version = version;
		}
	}

	public sealed class PluginInfo
	{
		public BepInPlugin Metadata { get; internal set; }
		/// <summary>The path of the DLL the plugin was loaded from.</summary>
		public string Location { get; internal set; }
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		public PluginInfo Info { get; internal set; }
		public ConfigFile Config { get; internal set; }
		protected ManualLogSource Logger { get; private set; }

		internal void Set(PluginInfo info, string configFolder)
		{
			Info = info;
			Config = new ConfigFile(Path.Combine(configFolder, info.Metadata.GUID + ".cfg"));
			Logger = new ManualLogSource(info.Metadata.Name);
		}
	}

	public sealed class Chainloader
	{
		readonly List<GameObject> m_loaded = new();

		public IReadOnlyList<BaseUnityPlugin> Plugins => m_loaded.Select(go => go.GetComponent<BaseUnityPlugin>()).ToList();

		/// <summary>Loads every plugin in the folder; settings files go to the config folder.</summary>
		public Chainloader(string pluginsFolder, string configFolder)
		{
			Directory.CreateDirectory(configFolder);
			foreach (string path in Directory.GetFiles(pluginsFolder, "*.dll"))
			{
				Type[] types;
				try
				{
					types = Assembly.LoadFrom(path).GetTypes();
				}
				catch (Exception e) when (e is BadImageFormatException || e is ReflectionTypeLoadException)
				{
					continue;
				}
				foreach (Type type in types.Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract))
				{
					var meta = type.GetCustomAttribute<BepInPlugin>();
					if (meta == null) continue;
					// Built inactive, so the plugin's Awake finds its Config, Logger and Info set.
					var go = new GameObject(meta.GUID);
					go.SetActive(false);
					var plugin = (BaseUnityPlugin)go.AddComponent(type);
					plugin.Set(new PluginInfo { Metadata = meta, Location = path }, configFolder);
					m_loaded.Add(go);
					go.SetActive(true);
				}
			}
		}

		/// <summary>Destroys the plugins' objects, which calls their OnDestroy.</summary>
		public void Unload()
		{
			foreach (GameObject go in m_loaded) UnityEngine.Object.DestroyImmediate(go);
			m_loaded.Clear();
		}
	}
}

namespace BepInEx.Logging
{
	public sealed class ManualLogSource
	{
		readonly string m_name;

		public ManualLogSource(string name) => m_name = name;

		void Log(string level, object text) => Console.WriteLine($"[{level}: {m_name}] {text}");

		public void LogInfo(object text) => Log("Info", text);
		public void LogWarning(object text) => Log("Warning", text);
		public void LogError(object text) => Log("Error", text);
	}
}

namespace HarmonyLib
{
	public static class HarmonyExtensions
	{
		/// <summary>The loader's Harmony can undo its own patches; Lib.Harmony does it by id.</summary>
		public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
	}
}
