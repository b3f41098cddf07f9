// Stand-in for the Unity engine's colliders: the shape data the plugin reads and cuts.
namespace UnityEngine;

public class PhysicsMaterial : Object { }

public class Collider : Component
{
	public bool isTrigger;
	public PhysicsMaterial sharedMaterial;
}

public class BoxCollider : Collider
{
	public Vector3 center;
	public Vector3 size = Vector3.one;
}
