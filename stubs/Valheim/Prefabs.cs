// Stand-in for the game's prefabs, made by the stand-in's own code: the dragon bed (piece_bed02),
// a one-person bed, and a player's visual with its bones. Beds lie along local z with the head
// toward -z; the dragon bed spans local x on both sides of 0.
using System.Collections.Generic;
using UnityEngine;

public static class Prefabs
{
	static GameObject Child(Transform parent, string name, Vector3 position)
	{
		var go = new GameObject(name);
		go.transform.SetParent(parent, false);
		go.transform.localPosition = position;
		return go;
	}

	static BoxCollider Box(GameObject go, Vector3 center, Vector3 size, bool trigger = false)
	{
		var box = go.AddComponent<BoxCollider>();
		box.center = center;
		box.size = size;
		box.isTrigger = trigger;
		return box;
	}

	/// <summary>Builds the prefabs under the holder, where they are never woken.</summary>
	public static List<GameObject> Make(Transform holder) => new() { DragonBed(holder), SingleBed(holder) };

	static GameObject Piece(Transform holder, string name, out Bed bed)
	{
		GameObject root = Child(holder, name, Vector3.zero);
		root.AddComponent<ZNetView>();
		var wear = root.AddComponent<WearNTear>();
		bed = root.AddComponent<Bed>();
		bed.m_spawnPoint = Child(root.transform, "spawnpoint", new Vector3(0, 0.5f, 0)).transform;
		wear.m_new = Child(root.transform, "new", Vector3.zero);
		wear.m_worn = Child(root.transform, "worn", Vector3.zero);
		wear.m_broken = Child(root.transform, "broken", Vector3.zero);
		wear.m_worn.SetActive(false);
		wear.m_broken.SetActive(false);
		return root;
	}

	/// <summary>The dragon bed: the root's box and the headboard's cross x = 0, a post stands wholly
	/// on side 1, and a trigger covers the whole bed.</summary>
	static GameObject DragonBed(Transform holder)
	{
		GameObject root = Piece(holder, "piece_bed02", out _);
		Box(root, new Vector3(0, 0.25f, 0.15f), new Vector3(2.2f, 0.5f, 2.7f));
		Box(Child(root.transform, "headboard", new Vector3(0, 0.6f, -1.15f)), Vector3.zero, new Vector3(2.2f, 1.2f, 0.1f));
		Box(Child(root.transform, "post", new Vector3(-1.05f, 0.4f, 1.45f)), Vector3.zero, new Vector3(0.1f, 0.8f, 0.1f));
		Box(Child(root.transform, "trigger", new Vector3(0, 0.5f, 0.15f)), Vector3.zero, new Vector3(2.4f, 1f, 2.8f), true);
		return root;
	}

	static GameObject SingleBed(Transform holder)
	{
		GameObject root = Piece(holder, "bed", out _);
		Box(root, new Vector3(0, 0.25f, 0.1f), new Vector3(1f, 0.5f, 2.2f));
		return root;
	}

	// The bones of a standing body, feet at 0 and facing +z, with their parents.
	static readonly (string name, string parent, Vector3 at)[] s_bones =
	{
		("Hips", null, new(0, 1f, 0)), ("Spine", "Hips", new(0, 1.1f, 0)), ("Spine1", "Spine", new(0, 1.22f, 0)),
		("Spine2", "Spine1", new(0, 1.34f, 0)), ("Neck", "Spine2", new(0, 1.5f, 0)), ("Head", "Neck", new(0, 1.62f, 0)),
		("LeftUpLeg", "Hips", new(-0.1f, 0.95f, 0)), ("LeftLeg", "LeftUpLeg", new(-0.1f, 0.5f, 0)),
		("LeftFoot", "LeftLeg", new(-0.1f, 0.08f, 0)), ("LeftToeBase", "LeftFoot", new(-0.1f, 0.02f, 0.12f)),
		("RightUpLeg", "Hips", new(0.1f, 0.95f, 0)), ("RightLeg", "RightUpLeg", new(0.1f, 0.5f, 0)),
		("RightFoot", "RightLeg", new(0.1f, 0.08f, 0)), ("RightToeBase", "RightFoot", new(0.1f, 0.02f, 0.12f)),
		("LeftArm", "Spine2", new(-0.2f, 1.45f, 0)), ("LeftForeArm", "LeftArm", new(-0.22f, 1.15f, 0)),
		("LeftHand", "LeftForeArm", new(-0.24f, 0.88f, 0)), ("LeftHandMiddle3_end", "LeftHand", new(-0.25f, 0.72f, 0)),
		("RightArm", "Spine2", new(0.2f, 1.45f, 0)), ("RightForeArm", "RightArm", new(0.22f, 1.15f, 0)),
		("RightHand", "RightForeArm", new(0.24f, 0.88f, 0)), ("RightHandMiddle3_end", "RightHand", new(0.25f, 0.72f, 0)),
	};

	/// <summary>A player's visual under the player: bones, VisEquipment and its hair, beard and helmet.</summary>
	public static GameObject Body(Transform player)
	{
		GameObject visual = Child(player, "Visual", Vector3.zero);
		var bones = new Dictionary<string, Transform>();
		Transform armature = Child(visual.transform, "Armature", Vector3.zero).transform;
		foreach (var (name, parent, at) in s_bones)
		{
			Transform bone = Child(parent == null ? armature : bones[parent], name, Vector3.zero).transform;
			bone.position = visual.transform.TransformPoint(at);
			bones[name] = bone;
		}
		var equipment = visual.AddComponent<VisEquipment>();
		equipment.m_hairItemInstance = Child(bones["Head"], "hair", new Vector3(0, 0.12f, 0));
		equipment.m_beardItemInstance = Child(bones["Head"], "beard", new Vector3(0, -0.05f, 0.1f));
		equipment.m_helmetItemInstance = Child(bones["Head"], "helmet", new Vector3(0, 0.15f, 0));
		return visual;
	}

	/// <summary>Lying, the body is on its back along the player's z, hips at the player's origin,
	/// head toward -z and feet toward +z.</summary>
	public static void Lie(Transform visual, bool lying)
	{
		visual.localRotation = lying ? Quaternion.Euler(-90, 0, 0) : Quaternion.identity;
		visual.localPosition = lying ? new Vector3(0, 0.12f, 1f) : Vector3.zero;
	}
}
