using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DoubleBed;

internal static class Blankets
{
	/// <summary>Part of the name of our split copies of a bed's mesh.</summary>
	public const string ObjectName = "DoubleBed_blanket";

	/// <summary>Blankets are only worked on while the camera is this close to the bed.</summary>
	public const float SeenWithin = 40f;

	/// <summary>Where the blankets' foot ends lie, in the bed's local z.</summary>
	public const float FootZ = 1.4f;

	/// <summary>How far each blanket is centred outward of its side's spawn point.</summary>
	public const float Outward = 0.08f;

	/// <summary>Subdivision of the cloth sheets.</summary>
	const int Finer = 3;

	/// <summary>False where there is no graphics device to draw with.</summary>
	public static bool Drawn => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

	/// <summary>Adds the blankets to the first side of a double bed, once.</summary>
	public static void Wake(Bed bed)
	{
		// Only the first side carries the component, so one bed never gets two sets of blankets; a
		// bed without a second side has nothing to split.
		if (!Drawn || BedSides.IsSecond(bed)) return;
		if (BedSides.SecondSide(bed.gameObject) == null) return;
		var nview = bed.m_nview;
		if (nview == null || nview.GetZDO() == null) return;
		// A bed woken twice keeps its one component.
		if (!bed.TryGetComponent(out BedBlankets one))
		{
			bed.gameObject.AddComponent<BedBlankets>();
		}
	}

	/// <summary>Wakes every bed already in the world.</summary>
	public static void Install()
	{
		foreach (var bed in UnityEngine.Object.FindObjectsOfType<Bed>()) if (bed != null) Wake(bed);
	}

	public static void Uninstall()
	{
		// Restore runs before the component goes, so the filters get their bed's own meshes back
		// before the shared cut meshes below are destroyed.
		foreach (var one in UnityEngine.Object.FindObjectsOfType<BedBlankets>(true))
		{
			one.Restore();
			UnityEngine.Object.DestroyImmediate(one);
		}
		foreach (var made in s_models.Values)
		{
			// Slot 0 of Without is never filled, since mask 0 returns the original, so the null
			// check also skips it.
			foreach (var mesh in made.Without)
			{
				if (mesh != null) UnityEngine.Object.DestroyImmediate(mesh);
			}
		}
		s_models.Clear();
		s_originals.Clear();
		s_unknown.Clear();
		Measure.Uninstall();
	}

	/// <summary>The mesh this mesh was split from, or itself when it is none of our splits.</summary>
	public static UnityEngine.Mesh OriginalOf(UnityEngine.Mesh mesh)
	{
		return mesh != null && s_originals.TryGetValue(mesh, out var original) ? original : mesh;
	}

	/// <summary>The split plan for a bed's mesh, null when its parts cannot be read.
	/// A refused mesh is remembered and warned about once.</summary>
	public static Model ModelOf(UnityEngine.Mesh original)
	{
		// A refused mesh stays refused, so the warning is logged once per mesh and not on every
		// bed that uses it.
		if (original == null || s_unknown.Contains(original)) return null;
		if (s_models.TryGetValue(original, out var found)) return found;
		if (!original.isReadable) return Refuse(original, "its mesh cannot be read");
		// The cut meshes replace the triangles of submesh 0 only, so a mesh with more submeshes is
		// refused.
		if (original.subMeshCount != 1) return Refuse(original, original.subMeshCount + " submeshes");
		var triangles = original.triangles;
		var parts = BedParts.Read(original.vertices, triangles, out var refusal);
		if (parts == null) return Refuse(original, refusal);
		return s_models[original] = new Model { Original = original, Parts = parts, Triangles = triangles };
	}

	static Model Refuse(UnityEngine.Mesh original, string reason)
	{
		s_unknown.Add(original);
		DoubleBedPlugin.Log.LogWarning(
			$"No blankets on the dragon bed's mesh '{original.name}': {reason}. The bed works as before.");
		return null;
	}

	/// <summary>The mesh without the blankets whose bits are set in the mask, bit 0 for the
	/// first side and bit 1 for the second, made once and shared.</summary>
	public static UnityEngine.Mesh Without(Model model, int mask)
	{
		// Mask 0 is the bed's own mesh, never a copy, so showing nothing cut costs nothing.
		if (mask == 0) return model.Original;
		var cut = model.Without[mask];
		if (cut == null)
		{
			cut = UnityEngine.Object.Instantiate(model.Original);
			cut.name = model.Original.name + "_" + ObjectName + mask;
			// Only the index list changes; vertices, uvs and bounds are kept from the copy, and
			// passing false leaves the bounds as they were.
			cut.SetTriangles(model.Parts.TrianglesWithout(model.Triangles, (mask & 1) != 0, (mask & 2) != 0), 0, false);
			model.Without[mask] = cut;
			// Lets a filter already holding a cut mesh be traced back to its plan in Ready.
			s_originals[cut] = model.Original;
		}
		return cut;
	}

	/// <summary>The cloth sheets and the ground height map under them, made on first use.
	/// False when the mesh has no matching uv set.</summary>
	public static bool Cloth(Model model)
	{
		if (model.Sheets != null) return true;
		var vertices = model.Original.vertices;
		var uv = model.Original.uv;
		// The sheets are flattened by uv, so every vertex needs exactly one uv.
		if (uv == null || uv.Length != vertices.Length) return false;
		var parts = model.Parts;
		model.Sheets = new[]
		{
			Sheet.From(vertices, uv, model.Triangles, parts.Parts[parts.Fur1], Finer),
			Sheet.From(vertices, uv, model.Triangles, parts.Parts[parts.Fur2], Finer),
		};
		model.Ground = Drape.NewField();
		// Starting at zero means no cell of the ground lies below the bed's local origin height.
		model.Ground.Fill(0);
		parts.Ground(vertices, model.Triangles, model.Ground);
		return true;
	}

	static readonly Dictionary<UnityEngine.Mesh, Model> s_models = new();
	/// <summary>Every split mesh, by the mesh it was split from.</summary>
	static readonly Dictionary<UnityEngine.Mesh, UnityEngine.Mesh> s_originals = new();
	static readonly HashSet<UnityEngine.Mesh> s_unknown = new();

	internal sealed class Model
	{
		public UnityEngine.Mesh Original;
		public BedParts Parts;
		public int[] Triangles;
		public Sheet[] Sheets;
		public Field Ground;
		/// <summary>
		/// Indexed by mask, 1 to 3; each cut is made at most once and shared by every bed with this
		/// mesh.
		/// </summary>
		public readonly UnityEngine.Mesh[] Without = new UnityEngine.Mesh[4];
	}
}

/// <summary>
/// The two outer blankets of a double bed. Finds who lies where, tells each
/// <see cref="Blanket"/> what to cover, and swaps the bed's meshes for ones without
/// the blankets that are drawn on their own.
/// </summary>
internal sealed class BedBlankets : MonoBehaviour
{
	/// <summary>
	/// Seconds between searches for sleepers; the blankets still tick every frame.
	/// </summary>
	const float LookEvery = 0.1f;

	readonly List<(MeshFilter, Blankets.Model)> m_filters = new();
	Bed m_first;
	Bed m_second;
	Transform m_middle;
	WearNTear m_wear;
	Blankets.Model m_near;
	UnityEngine.MeshRenderer m_newRenderer;
	UnityEngine.MeshRenderer m_wornRenderer;
	Blanket[] m_blankets;
	bool m_tried;
	int m_mask;
	float m_nextLook;

	/// <summary>One side's blanket. Null while the cloth is not resolved yet.</summary>
	public Blanket this[int side] => m_blankets?[side];

	/// <summary>The split plan of the bed's largest mesh, the one the blankets are taken from.</summary>
	public Blankets.Model Near => m_near;

	bool Ready()
	{
		if (m_blankets != null) return true;
		// Setup is tried once; a bed that fails stays without blankets and Update disables the
		// component.
		if (m_tried) return false;
		m_tried = true;
		m_first = GetComponent<Bed>();
		m_second = BedSides.SecondSide(gameObject);
		m_middle = transform.Find("DoubleBed_side2/spawnpoint_both");
		m_wear = GetComponent<WearNTear>();
		if (m_first == null || m_second == null || m_middle == null || m_wear == null || m_wear.m_new == null)
		{
			return false;
		}
		foreach (var holder in new[] { m_wear.m_new, m_wear.m_worn })
		{
			if (holder == null) continue;
			var filters = holder.GetComponentsInChildren<MeshFilter>(true);
			for (var i = 0; i < filters.Length; i++)
			{
				var filter = filters[i];
				if (m_filters.Exists(f => f.Item1 == filter)) continue;
				// OriginalOf first, because a filter may still hold one of our cut meshes from an
				// earlier setup.
				var model = Blankets.ModelOf(Blankets.OriginalOf(filter.sharedMesh));
				// Only filters whose transform matches the bed's own within 0.001 per matrix entry
				// are used, since the sheets and the height map are in the bed's local space.
				if (model == null || !InBedSpace(filter.transform)) continue;
				m_filters.Add((filter, model));
				// The mesh with the most vertices is taken as the one holding the blankets.
				if (m_near == null || model.Original.vertexCount > m_near.Original.vertexCount) m_near = model;
			}
		}
		if (m_near == null || !Blankets.Cloth(m_near)) return false;
		foreach (var (filter, model) in m_filters)
		{
			if (!ReferenceEquals(model, m_near)) continue;
			// Filters under the new holder feed the new renderer; all others are taken as the worn
			// one.
			if (filter.transform.IsChildOf(m_wear.m_new!.transform)) m_newRenderer = filter.GetComponent<UnityEngine.MeshRenderer>();
			else m_wornRenderer = filter.GetComponent<UnityEngine.MeshRenderer>();
		}
		if (m_newRenderer == null) return false;
		m_blankets = new[]
		{
			new Blanket(this, 0, m_near.Sheets[0]),
			new Blanket(this, 1, m_near.Sheets[1]),
		};
		return true;
	}

	bool InBedSpace(Transform t)
	{
		var m = transform.worldToLocalMatrix * t.localToWorldMatrix;
		for (var i = 0; i < 16; i++)
		{
			// Compares all 16 entries, so any offset, turn or scale between the filter and the bed
			// refuses it.
			if (Mathf.Abs(m[i] - Matrix4x4.identity[i]) > 0.001f) return false;
		}
		return true;
	}

	void Update()
	{
		if (!Ready())
		{
			enabled = false;
			return;
		}
		if (Settings.Blankets == null || !Settings.Blankets.Value || !Seen() || Broken())
		{
			Rest();
			return;
		}
		if (Time.time >= m_nextLook)
		{
			m_nextLook = Time.time + LookEvery;
			Look();
		}
		var mask = 0;
		// The worn renderer is used only when the worn look is a different object and is shown.
		var visual = m_wornRenderer != null && m_wear.m_worn != m_wear.m_new && m_wear.m_worn!.activeInHierarchy ? m_wornRenderer : m_newRenderer;
		for (var i = 0; i < 2; i++)
		{
			m_blankets[i].Tick(visual);
			if (m_blankets[i].Showing) mask |= 1 << i;
		}
		Show(mask);
	}

	bool Seen()
	{
		var camera = GameCamera.instance != null ? GameCamera.instance.transform : Camera.main != null ? Camera.main.transform : null;
		if (camera == null) return false;
		// Squared distances avoid a square root; 40 units gives 1600.
		return (camera.position - transform.position).sqrMagnitude < Blankets.SeenWithin * Blankets.SeenWithin;
	}

	bool Broken()
	{
		// Blankets are hidden while the broken look is shown, unless it is the same object as the
		// new one.
		return m_wear.m_broken != null && m_wear.m_broken != m_wear.m_new && m_wear.m_broken.activeInHierarchy;
	}

	/// <summary>Finds the players lying in the bed, on the first side, the second side or
	/// across the middle, and tells each blanket what to cover.</summary>
	void Look()
	{
		var local0 = transform.InverseTransformPoint(m_first.m_spawnPoint.position);
		var local1 = transform.InverseTransformPoint(m_second.m_spawnPoint.position);
		var local2 = transform.InverseTransformPoint(m_middle.position);
		Player first = null;
		Player second = null;
		Player both = null;
		foreach (var player in Player.GetAllPlayers())
		{
			if (player == null || !player.InBed()) continue;
			var lp = transform.InverseTransformPoint(player.transform.position);
			// Anyone more than 0.6 units above or below the middle spawn point is not lying in
			// this bed.
			if (Mathf.Abs(lp.y - local2.y) > 0.6f) continue;
			// The middle is checked first, so a player near both the middle and a side counts as
			// lying across the middle.
			if (Across(lp, local2) < 0.25f) both = player;
			else if (Across(lp, local0) < 0.3f) first = player;
			else if (Across(lp, local1) < 0.3f) second = player;
		}
		var covers = new Cover[2];
		var players = new Player[2];
		var positions = new bool[2];
		if (both != null)
		{
			// One player across the middle: both blankets cover them, the second a little higher.
			covers[0] = new Cover { CentreX = local2.x - 0.15f, FootZ = Blankets.FootZ };
			covers[1] = new Cover { CentreX = local2.x + 0.15f, FootZ = Blankets.FootZ, Lift = 0.015f };
			players[0] = players[1] = both;
			positions[0] = positions[1] = true;
		}
		else
		{
			// Each side's blanket is tucked down past the middle, toward its own side.
			covers[0] = new Cover { CentreX = local0.x - Blankets.Outward, FootZ = Blankets.FootZ, TuckSide = 1, TuckX = local2.x - 0.06f };
			covers[1] = new Cover { CentreX = local1.x + Blankets.Outward, FootZ = Blankets.FootZ, TuckSide = -1, TuckX = local2.x + 0.06f };
			players[0] = first;
			players[1] = second;
			positions[0] = first != null;
			positions[1] = second != null;
		}
		// The middle point is passed to both blankets whatever the layout.
		for (var i = 0; i < 2; i++) m_blankets[i].Want(positions[i], players[i], covers[i], local2);
	}

	static float Across(Vector3 a, Vector3 b)
	{
		return new Vector2(a.x - b.x, a.z - b.z).magnitude;
	}

	/// <summary>Gives every filter of the bed the mesh without the blankets in the mask.</summary>
	void Show(int mask)
	{
		// Skips reassigning meshes when nothing changed; Restore sets the mask to -1 so the next
		// Show always runs.
		if (mask == m_mask) return;
		m_mask = mask;
		foreach (var (filter, model) in m_filters)
		{
			if (filter != null) filter.sharedMesh = Blankets.Without(model, mask);
		}
	}

	/// <summary>Rests both blankets and shows the bed's own mesh.</summary>
	void Rest()
	{
		if (m_blankets != null) foreach (var blanket in m_blankets) blanket.Rest();
		Show(0);
	}

	public void Restore()
	{
		if (m_blankets != null) foreach (var blanket in m_blankets) blanket.Destroy(true);
		m_blankets = null;
		// -1 matches no real mask, so Show(0) below is sure to put the bed's meshes back.
		m_mask = -1;
		Show(0);
	}

	void OnDestroy()
	{
		// false here, unlike Restore's true; the component is already going away.
		if (m_blankets != null) foreach (var blanket in m_blankets) blanket.Destroy(false);
	}
}
