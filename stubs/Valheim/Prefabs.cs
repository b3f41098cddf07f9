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

	static Mesh Made(string name, List<Vector3> vertices, List<Vector2> uv, List<int> triangles)
	{
		var mesh = new Mesh { name = name, vertices = vertices.ToArray(), uv = uv.ToArray() };
		mesh.triangles = triangles.ToArray();
		return mesh;
	}

	/// <summary>Adds a box as eight corners and twelve triangles facing out.</summary>
	static void AddBox(List<Vector3> vertices, List<Vector2> uv, List<int> triangles, Vector3 min, Vector3 max)
	{
		int at = vertices.Count;
		for (int i = 0; i < 8; i++)
		{
			vertices.Add(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z));
			uv.Add(new Vector2(i & 1, (i >> 1) & 1));
		}
		int[] faces = { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3 };
		foreach (int f in faces) triangles.Add(at + f);
	}

	static Mesh BoxMesh(string name, Vector3 min, Vector3 max)
	{
		List<Vector3> v = new();
		List<Vector2> uv = new();
		List<int> t = new();
		AddBox(v, uv, t, min, max);
		return Made(name, v, uv, t);
	}

	// Across a fur on side 2, from the inner edge over the mattress and down the bed's side.
	static readonly Vector2[] s_furProfile = { new(0.25f, 0.47f), new(0.45f, 0.47f), new(0.65f, 0.47f), new(0.85f, 0.47f),
		new(1.05f, 0.47f), new(1.12f, 0.33f), new(1.12f, 0.1f) };
	static readonly float[] s_furRows = { -0.3f, 0.1f, 0.5f, 0.9f, 1.4f };

	/// <summary>A fur lying over one side and draped over its edge, its uv laid out flat (across by
	/// arc length, along by z); side 1's is side 2's mirrored, with the same uv.</summary>
	static void AddFur(List<Vector3> vertices, List<Vector2> uv, List<int> triangles, float mirror)
	{
		int at = vertices.Count, across = s_furProfile.Length;
		var arc = new float[across];
		for (int i = 1; i < across; i++) arc[i] = arc[i - 1] + (s_furProfile[i] - s_furProfile[i - 1]).magnitude;
		foreach (float z in s_furRows)
			for (int i = 0; i < across; i++)
			{
				vertices.Add(new Vector3(s_furProfile[i].x * mirror, s_furProfile[i].y, z));
				uv.Add(new Vector2(arc[i] / arc[across - 1], (z - s_furRows[0]) / (s_furRows[^1] - s_furRows[0])));
			}
		for (int j = 0; j + 1 < s_furRows.Length; j++)
			for (int i = 0; i + 1 < across; i++)
			{
				int a = at + j * across + i, b = a + 1, c = a + across, d = c + 1;
				// Wound to face up on side 2; mirroring turns the winding, so side 1 swaps it back.
				if (mirror > 0) triangles.AddRange(new[] { a, c, b, b, c, d });
				else triangles.AddRange(new[] { a, b, c, b, d, c });
			}
	}

	/// <summary>The dragon bed's look: the frame with its mattress (ground), a headboard, two
	/// pillows, and a fur on each side.</summary>
	static Mesh DragonBedMesh()
	{
		List<Vector3> v = new();
		List<Vector2> uv = new();
		List<int> t = new();
		AddBox(v, uv, t, new Vector3(-1.1f, 0, -1.1f), new Vector3(1.1f, 0.45f, 1.5f));
		AddBox(v, uv, t, new Vector3(-1.1f, 0, -1.25f), new Vector3(1.1f, 1.2f, -1.12f));
		AddBox(v, uv, t, new Vector3(-0.95f, 0.46f, -1f), new Vector3(-0.15f, 0.62f, -0.6f));
		AddBox(v, uv, t, new Vector3(0.15f, 0.46f, -1f), new Vector3(0.95f, 0.62f, -0.6f));
		AddFur(v, uv, t, -1);
		AddFur(v, uv, t, 1);
		return Made("bed02", v, uv, t);
	}

	/// <summary>Gives each look a filter and renderer in the bed's own space; broken shows a bare frame.</summary>
	static void Looks(WearNTear wear, Mesh mesh)
	{
		var material = new Material { name = "bed" };
		foreach (GameObject look in new[] { wear.m_new, wear.m_worn, wear.m_broken })
		{
			look.AddComponent<MeshFilter>().sharedMesh = look == wear.m_broken ? BoxMesh("bed_broken", new Vector3(-1, 0, -1), new Vector3(1, 0.3f, 1.4f)) : mesh;
			look.AddComponent<MeshRenderer>().sharedMaterial = material;
		}
	}

	static GameObject Piece(Transform holder, string name)
	{
		GameObject root = Child(holder, name, Vector3.zero);
		root.AddComponent<ZNetView>();
		var wear = root.AddComponent<WearNTear>();
		var bed = root.AddComponent<Bed>();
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
		GameObject root = Piece(holder, "piece_bed02");
		Looks(root.GetComponent<WearNTear>(), DragonBedMesh());
		Box(root, new Vector3(0, 0.25f, 0.15f), new Vector3(2.2f, 0.5f, 2.7f));
		Box(Child(root.transform, "headboard", new Vector3(0, 0.6f, -1.15f)), Vector3.zero, new Vector3(2.2f, 1.2f, 0.1f));
		Box(Child(root.transform, "post", new Vector3(-1.05f, 0.4f, 1.45f)), Vector3.zero, new Vector3(0.1f, 0.8f, 0.1f));
		Box(Child(root.transform, "trigger", new Vector3(0, 0.5f, 0.15f)), Vector3.zero, new Vector3(2.4f, 1f, 2.8f), true);
		return root;
	}

	static GameObject SingleBed(Transform holder)
	{
		GameObject root = Piece(holder, "bed");
		Looks(root.GetComponent<WearNTear>(), BoxMesh("bed", new Vector3(-0.5f, 0, -1f), new Vector3(0.5f, 0.45f, 1.2f)));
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
		equipment.m_hairItemInstance = Worn(bones["Head"], "hair", new Vector3(0, 0.12f, 0), 0.1f);
		equipment.m_beardItemInstance = Worn(bones["Head"], "beard", new Vector3(0, -0.05f, 0.1f), 0.06f);
		equipment.m_helmetItemInstance = Worn(bones["Head"], "helmet", new Vector3(0, 0.15f, 0), 0.14f);
		Worn(bones["Spine1"], "gear", new Vector3(0, 0, 0.12f), 0.15f);
		SkinnedBody(Child(visual.transform, "body", Vector3.zero), bones);
		return visual;
	}

	/// <summary>A plain piece of gear on a bone: a box of the given half size.</summary>
	static GameObject Worn(Transform bone, string name, Vector3 at, float half)
	{
		GameObject go = Child(bone, name, at);
		go.AddComponent<MeshFilter>().sharedMesh = BoxMesh(name, -Vector3.one * half, Vector3.one * half);
		go.AddComponent<MeshRenderer>();
		return go;
	}

	/// <summary>The body's skin: a tube around each bone from its parent, a ring of eight every 5 cm,
	/// moving with the parent.</summary>
	static void SkinnedBody(GameObject body, Dictionary<string, Transform> bones)
	{
		List<Vector3> v = new();
		List<Vector2> uv = new();
		List<int> t = new();
		var weights = new List<BoneWeight>();
		var order = new List<Transform>(bones.Values);
		foreach (var (name, parent, _) in s_bones)
		{
			if (parent == null) continue;
			float r = name.Contains("Arm") || name.Contains("Hand") ? 0.05f : name.Contains("Leg") || name.Contains("Foot") || name.Contains("Toe") ? 0.07f : 0.13f;
			Vector3 from = bones[parent].position, to = bones[name].position, axis = (to - from).normalized;
			Vector3 u = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized, w = Vector3.Cross(axis, u);
			int rings = Mathf.CeilToInt(Vector3.Distance(from, to) / 0.05f) + 1, at = v.Count;
			for (int k = 0; k < rings; k++)
				for (int a = 0; a < 8; a++)
				{
					float angle = a * Mathf.PI / 4;
					v.Add(Vector3.Lerp(from, to, k / (rings - 1f)) + (u * Mathf.Cos(angle) + w * Mathf.Sin(angle)) * r);
					uv.Add(new Vector2(a / 8f, k / (rings - 1f)));
					weights.Add(new BoneWeight { boneIndex0 = order.IndexOf(bones[parent]), weight0 = 1 });
				}
			for (int k = 0; k + 1 < rings; k++)
				for (int a = 0; a < 8; a++)
				{
					int p = at + k * 8 + a, q = at + k * 8 + (a + 1) % 8;
					t.AddRange(new[] { p, q, p + 8, q, q + 8, p + 8 });
				}
		}
		Mesh mesh = Made("body", v, uv, t);
		mesh.boneWeights = weights.ToArray();
		mesh.bindposes = order.ConvertAll(b => b.worldToLocalMatrix * body.transform.localToWorldMatrix).ToArray();
		var skin = body.AddComponent<SkinnedMeshRenderer>();
		skin.sharedMesh = mesh;
		skin.bones = order.ToArray();
		skin.rootBone = bones["Hips"];
	}

	/// <summary>Lying, the body is on its back along the player's z, hips at the player's origin,
	/// head toward -z and feet toward +z.</summary>
	public static void Lie(Transform visual, bool lying)
	{
		visual.localRotation = lying ? Quaternion.Euler(-90, 0, 0) : Quaternion.identity;
		visual.localPosition = lying ? new Vector3(0, 0.12f, 1f) : Vector3.zero;
	}
}
