// Stand-in for the Unity engine's player loop: the host steps frames, which advance Time, call
// Update, deliver graphics readbacks and destroy what Object.Destroy marked. The engine itself
// drives this loop; here the host (the example or a test) calls Engine.Frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public static class Time
{
	public static float time { get; internal set; }
	public static float deltaTime { get; internal set; }
}

public static class Engine
{
	internal static readonly List<GameObject> s_objects = new();
	internal static readonly List<Object> s_doomed = new();
	internal static event Action s_render;
	internal static int s_frame;
	static readonly Dictionary<(Type, string), MethodInfo> s_methods = new();

	/// <summary>Runs one frame of the given length.</summary>
	public static void Frame(float deltaTime = 1f / 30f)
	{
		Time.deltaTime = deltaTime;
		Time.time += deltaTime;
		s_frame++;
		foreach (GameObject go in s_objects.ToArray())
			foreach (MonoBehaviour mb in go.m_components.OfType<MonoBehaviour>().ToArray())
				if (mb && mb.m_awoken && mb.enabled && go.activeInHierarchy) Call(mb, "Update");
		foreach (Object doomed in s_doomed.ToArray()) Object.DestroyImmediate(doomed);
		s_doomed.Clear();
		s_render?.Invoke();
	}

	/// <summary>Destroys every object in the scene, as loading an empty scene does.</summary>
	public static void Clear()
	{
		foreach (GameObject go in s_objects.ToArray())
			if (go && go.transform.parent == null) Object.DestroyImmediate(go);
		s_doomed.Clear();
	}

	/// <summary>Calls Awake on every component not yet woken where the object is active.</summary>
	internal static void Wake(GameObject go)
	{
		if (!go.activeInHierarchy) return;
		foreach (MonoBehaviour mb in go.m_components.OfType<MonoBehaviour>().ToArray())
		{
			if (mb.m_awoken || !mb) continue;
			mb.m_awoken = true;
			Call(mb, "Awake");
		}
		foreach (Transform child in go.transform.m_children.ToArray()) Wake(child.gameObject);
	}

	/// <summary>Calls a message method by name, private ones included, as the engine does.</summary>
	internal static void Call(MonoBehaviour mb, string message)
	{
		Type type = mb.GetType();
		if (!s_methods.TryGetValue((type, message), out MethodInfo method))
		{
			for (Type t = type; t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
				method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
					| BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
			s_methods[(type, message)] = method;
		}
		try
		{
			method?.Invoke(mb, null);
		}
		catch (TargetInvocationException e)
		{
			// The engine logs an exception thrown by a message and goes on with the frame.
			Console.Error.WriteLine($"[Exception] {type.Name}.{message}: {e.InnerException}");
		}
	}
}
