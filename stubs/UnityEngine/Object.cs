// Stand-in for the Unity engine's scene objects: Object with its null semantics, GameObject,
// Component, Behaviour, MonoBehaviour and Transform, as the plugin and the game stand-in use them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum FindObjectsSortMode { None, InstanceID }

public enum FindObjectsInactive { Exclude, Include }

public class Object
{
	internal bool m_destroyed;

	public virtual string name { get; set; } = "";

	// A destroyed object compares equal to null, as in the engine.
	public static bool operator ==(Object a, Object b)
	{
		bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
		return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
	}

	public static bool operator !=(Object a, Object b) => !(a == b);

	public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;

	public override bool Equals(object other) => base.Equals(other);

	public override int GetHashCode() => base.GetHashCode();

	/// <summary>Destroys at the end of the current frame.</summary>
	public static void Destroy(Object obj)
	{
		if (obj) Engine.s_doomed.Add(obj);
	}

	public static void DestroyImmediate(Object obj)
	{
		if (obj) obj.Destroyed();
	}

	internal virtual void Destroyed() => m_destroyed = true;

	protected virtual Object Copy() => (Object)MemberwiseClone();

	public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

	/// <summary>A copy of a GameObject is placed before its components wake.</summary>
	public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
		Instantiate(original, go => go.transform.SetPositionAndRotation(position, rotation));

	static T Instantiate<T>(T original, System.Action<GameObject> place) where T : Object
	{
		// For a component, this stub clones only the component itself, which keeps pointing at the
		// original's GameObject. The engine instead copies the whole GameObject and returns the
		// matching component on the copy.
		T copy = (T)original.Copy();
		copy.name = original.name + "(Clone)";
		if (copy is GameObject go)
		{
			place?.Invoke(go);
			Engine.Wake(go);
		}
		return copy;
	}

	public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);

	/// <summary>
	/// The sort mode is ignored in this stub: results always come in the order objects were
	/// created, while the engine sorts by instance id when InstanceID is asked for.
	/// </summary>
	public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
	{
		var found = new List<T>();
		foreach (GameObject go in Engine.s_objects.ToArray())
			if (inactive == FindObjectsInactive.Include || go.activeInHierarchy)
				found.AddRange(go.m_components.OfType<T>());
		return found.ToArray();
	}

	public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

	public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
		FindObjectsByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude, FindObjectsSortMode.None);
}

public sealed class GameObject : Object
{
	internal readonly List<Component> m_components = new();
	bool m_active = true;

	public int layer;
	public string tag = "Untagged";
	public Transform transform { get; }

	public GameObject() : this("New Game Object") { }

	public GameObject(string name)
	{
		this.name = name;
		transform = (Transform)AddComponent(typeof(Transform));
		Engine.s_objects.Add(this);
	}

	GameObject(GameObject original, Transform parent, Dictionary<Object, Object> map)
	{
		name = original.name;
		layer = original.layer;
		tag = original.tag;
		m_active = original.m_active;
		map[original] = this;
		foreach (Component c in original.m_components)
		{
			var clone = (Component)Activator.CreateInstance(c.GetType(), true);
			clone.m_gameObject = this;
			m_components.Add(clone);
			map[c] = clone;
		}
		transform = (Transform)m_components[0];
		transform.m_parent = parent;
		parent?.m_children.Add(transform);
		foreach (Transform child in original.transform.m_children)
			new GameObject(child.gameObject, transform, map);
		Engine.s_objects.Add(this);
	}

	public bool activeSelf => m_active;

	public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

	public void SetActive(bool value)
	{
		// Only Awake is raised here; unlike the engine, this stub never calls OnEnable or
		// OnDisable when an object is switched on or off.
		m_active = value;
		Engine.Wake(this);
	}

	public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

	public Component AddComponent(Type type)
	{
		var c = (Component)Activator.CreateInstance(type, true);
		c.m_gameObject = this;
		m_components.Add(c);
		if (transform != null) Engine.Wake(this);
		return c;
	}

	public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

	public bool TryGetComponent<T>(out T component)
	{
		component = GetComponent<T>();
		return component != null;
	}

	public T[] GetComponentsInChildren<T>(bool includeInactive = false)
	{
		var found = new List<T>();
		Collect(found, includeInactive);
		return found.ToArray();
	}

	void Collect<T>(List<T> found, bool includeInactive)
	{
		if (!includeInactive && !activeInHierarchy) return;
		found.AddRange(m_components.OfType<T>());
		foreach (Transform child in transform.m_children.ToArray()) child.gameObject.Collect(found, includeInactive);
	}

	/// <summary>Copies the whole hierarchy; fields that point into it point into the copy.</summary>
	protected override Object Copy()
	{
		var map = new Dictionary<Object, Object>();
		var copy = new GameObject(this, null, map);
		foreach (var (from, to) in map)
			if (from is Component c)
				c.CopyTo((Component)to, map);
		return copy;
	}

	internal override void Destroyed()
	{
		foreach (Transform child in transform.m_children.ToArray()) child.gameObject.Destroyed();
		foreach (Component c in m_components.ToArray()) c.Destroyed();
		transform.m_parent?.m_children.Remove(transform);
		Engine.s_objects.Remove(this);
		base.Destroyed();
	}
}

public class Component : Object
{
	internal GameObject m_gameObject;

	public GameObject gameObject => m_gameObject;

	public Transform transform => m_gameObject.transform;

	public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

	public string tag => m_gameObject.tag;

	public T GetComponent<T>() => m_gameObject.GetComponent<T>();

	public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);

	public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

	/// <summary>Copies the public fields that subclasses declare, as the engine copies serialized
	/// ones, with references into the copied hierarchy turned into references to their copies; the
	/// copy's private state stays as its own constructor made it.</summary>
	internal virtual void CopyTo(Component copy, Dictionary<Object, Object> map)
	{
		for (Type t = GetType(); t != typeof(Component); t = t.BaseType)
			foreach (var field in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
				| System.Reflection.BindingFlags.DeclaredOnly))
			{
				object value = field.GetValue(this);
				if (value is Object o && map.TryGetValue(o, out Object mapped)) value = mapped;
				// A public list or array is shared by reference between original and copy here,
				// and fields the engine does not serialize are copied too. The engine gives the
				// copy its own list or array and leaves unserialized fields as the constructor
				// made them.
				field.SetValue(copy, value);
			}
	}

	internal override void Destroyed()
	{
		if (this is MonoBehaviour { m_awoken: true } mb) Engine.Call(mb, "OnDestroy");
		m_gameObject.m_components.Remove(this);
		base.Destroyed();
	}
}

public class Behaviour : Component
{
	public bool enabled = true;
}

public class MonoBehaviour : Behaviour
{
	internal bool m_awoken;
}

public sealed class Transform : Component
{
	internal Transform m_parent;
	internal readonly List<Transform> m_children = new();

	public Vector3 localPosition;
	public Quaternion localRotation = Quaternion.identity;
	public Vector3 localScale = Vector3.one;

	public Transform parent => m_parent;

	public void SetParent(Transform parent, bool worldPositionStays)
	{
		Vector3 position = this.position;
		Quaternion rotation = this.rotation;
		m_parent?.m_children.Remove(this);
		m_parent = parent;
		parent?.m_children.Add(this);
		// Only world position and rotation are kept; localScale stays unchanged, whereas the
		// engine also adjusts localScale so that the world scale stays the same under a scaled
		// parent.
		if (worldPositionStays) SetPositionAndRotation(position, rotation);
		Engine.Wake(gameObject);
	}

	public Vector3 position
	{
		get => m_parent ? m_parent.TransformPoint(localPosition) : localPosition;
		set => localPosition = m_parent ? m_parent.InverseTransformPoint(value) : value;
	}

	public Quaternion rotation
	{
		get => m_parent ? m_parent.rotation * localRotation : localRotation;
		set => localRotation = m_parent ? Quaternion.Inverse(m_parent.rotation) * value : value;
	}

	public Vector3 right => rotation * Vector3.right;

	public Matrix4x4 localToWorldMatrix
	{
		get
		{
			Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
			return m_parent ? m_parent.localToWorldMatrix * local : local;
		}
	}

	public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

	public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);

	public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

	public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
	{
		this.position = position;
		this.rotation = rotation;
	}

	public void SetLocalPositionAndRotation(Vector3 position, Quaternion rotation)
	{
		localPosition = position;
		localRotation = rotation;
	}

	public bool IsChildOf(Transform other)
	{
		for (Transform t = this; t; t = t.m_parent)
			if (t == other) return true;
		return false;
	}

	/// <summary>A descendant by a path of child names separated by slashes.</summary>
	public Transform Find(string path)
	{
		Transform at = this;
		foreach (string step in path.Split('/'))
		{
			at = at?.m_children.FirstOrDefault(c => c.name == step);
		}
		return at;
	}

	internal override void CopyTo(Component copy, Dictionary<Object, Object> map)
	{
		var t = (Transform)copy;
		t.localPosition = localPosition;
		t.localRotation = localRotation;
		t.localScale = localScale;
	}
}
