/*
 * Checks the blankets on a split dragon bed: a test places a bed, most then put the player to bed,
 * step engine frames through the Host and inspect the meshes shown by the bed's WearNTear looks
 * and its "DoubleBed_blanket" children. The camera at (6, 2, 0) stands about 4.1 from the
 * placement point (3, 0, -2), so the bed is in sight unless a test moves it. Dispose resets the
 * graphics device type that one test changes.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace DoubleBed.Tests;

/// <summary>Jobs 10 and 12: a sleeper in a dragon bed within the camera's sight, frames run as the
/// engine runs them.</summary>
public sealed class BlanketTests : IDisposable
{
	/// <summary>
	/// Declared first, so the Host constructor's Engine.Clear runs before the camera below is made;
	/// field initialisers run in order.
	/// </summary>
	readonly Host m_host = new();
	readonly Transform m_camera = new GameObject("camera").AddComponent<GameCamera>().transform;
	readonly Player m_player;
	GameObject m_piece;

	public BlanketTests()
	{
		new Game(new PlayerProfile(7, "Sigrid"));
		m_player = Player.Create("Sigrid");
		m_camera.position = new Vector3(6, 2, 0);
	}

	public void Dispose()
	{
		m_host.Dispose();
		SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
	}

	Bed Side(int n) => n == 1 ? m_piece.GetComponent<Bed>() : BedSides.SecondSide(m_piece);

	/// <summary>
	/// Claims each listed side, then interacts with the first again to lie down; with both sides
	/// claimed the sleeper lies at the middle point.
	/// </summary>
	void Sleep(params int[] sides)
	{
		foreach (int n in sides) Side(n).Interact(m_player, false, false);
		Side(sides[0]).Interact(m_player, false, false);
		Assert.True(m_player.InBed());
	}

	GameObject Look(Func<WearNTear, GameObject> which) => which(m_piece.GetComponent<WearNTear>());

	Mesh Shown(Func<WearNTear, GameObject> which) => Look(which).GetComponent<MeshFilter>().sharedMesh;

	static Mesh Own => Host.DragonBedMesh;

	/// <summary>
	/// False whether the child is missing or merely inactive.
	/// </summary>
	bool Out(int n) => m_piece.transform.Find("DoubleBed_blanket" + n)?.gameObject.activeSelf == true;

	float Top(int n) => m_piece.transform.Find("DoubleBed_blanket" + n).GetComponent<MeshFilter>().sharedMesh.vertices.Max(v => v.y);

	[Fact]
	public void SideOnesFurComesOutOverTheSleeperAndRollsBack()
	{
		m_host.Load();
		m_piece = Host.Place("piece_bed02");
		Sleep(1);
		// 150 frames of 1/30 s give five seconds of engine time.
		m_host.Frames(150);
		foreach (Func<WearNTear, GameObject> look in new Func<WearNTear, GameObject>[] { w => w.m_new, w => w.m_worn })
		{
			Assert.EndsWith("_DoubleBed_blanket1", Shown(look).name);
			// Side 1's fur (48 triangles) is cut; side 2's stays.
			Assert.Equal(Own.triangles.Length - 48 * 3, Shown(look).triangles.Length);
		}
		Assert.True(Out(1));
		Assert.False(Out(2));
		// The fur lay at 0.47; over the sleeper the blanket lies higher.
		Assert.True(Top(1) > 0.7f, "top " + Top(1));

		m_player.AttachStop();
		m_host.Frames(60);
		Assert.Same(Own, Shown(w => w.m_new));
		Assert.Same(Own, Shown(w => w.m_worn));
		Assert.False(Out(1));
	}

	[Fact]
	public void OneSleeperAcrossTheMiddleOfABedAlreadyThereGetsBoth()
	{
		// Placed before loading, so the blankets must reach a bed that already exists.
		m_piece = Host.Place("piece_bed02");
		m_host.Load();
		Sleep(1, 2);
		m_host.Frames(150);
		Assert.True(Out(1) && Out(2));
		Assert.EndsWith("_DoubleBed_blanket3", Shown(w => w.m_new).name);
	}

	[Fact]
	public void SwitchedOffFarOrBrokenTheBedShowsItsOwnMesh()
	{
		m_host.Load();
		m_piece = Host.Place("piece_bed02");
		Sleep(2);
		// One frame after each change the own mesh must be back; the restore lets the next check
		// wait for the blanket again.
		void Check(Action away, Action back)
		{
			m_host.Frames(150);
			Assert.True(Out(2));
			away();
			m_host.Frames(1);
			Assert.Same(Own, Shown(w => w.m_new));
			Assert.False(Out(2));
			back();
		}
		Check(() => Settings.Blankets.Value = false, () => Settings.Blankets.Value = true);
		// (3, 0, 38) lies 40 from the bed.
		Check(() => m_camera.position = new Vector3(3, 0, 38), () => m_camera.position = new Vector3(6, 2, 0));
		Check(() => { Look(w => w.m_new).SetActive(false); Look(w => w.m_broken).SetActive(true); }, () => { });
	}

	[Fact]
	public void WithoutAGraphicsDeviceNoBedGetsBlankets()
	{
		SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
		GameObject before = Host.Place("piece_bed02");
		m_host.Load();
		m_piece = Host.Place("piece_bed02");
		Assert.Null(before.GetComponent<BedBlankets>());
		Assert.Null(m_piece.GetComponent<BedBlankets>());
	}

	[Fact]
	public void AnUnreadableBedMeshIsRefusedOnceAndTheBedStillWorks()
	{
		// The shared prefab mesh is made unreadable before loading, so both beds meet it, yet only
		// one log line is expected.
		Own.UploadMeshData(true);
		m_host.Load();
		GameObject other = Host.Place("piece_bed02");
		m_piece = Host.Place("piece_bed02");
		Sleep(2);
		m_host.Frames(5);
		string log = m_host.Log.ToString();
		Assert.Single(log.Split('\n'), l => l.Contains("No blankets on the dragon bed's mesh 'bed02': its mesh cannot be read"));
		Assert.False(m_piece.GetComponent<BedBlankets>().enabled);
		Assert.False(other.GetComponent<BedBlankets>().enabled);
		Assert.Equal(7, Side(2).GetOwner());
	}

	[Fact]
	public void UninstallingWithABlanketOutPutsEverythingBack()
	{
		m_host.Load();
		m_piece = Host.Place("piece_bed02");
		var body = m_player.m_visual.GetComponentsInChildren<SkinnedMeshRenderer>()[0];
		body.sharedMesh.UploadMeshData(true);
		Sleep(1);
		// Runs until the blanket is out and a later look is reading the body back.
		for (int i = 0; i < 600 && !(Out(1) && (body.vertexBufferTarget & GraphicsBuffer.Target.Raw) != 0); i++) m_host.Frames(1);
		Assert.True(Out(1));
		Mesh cut = Shown(w => w.m_new);
		Assert.NotSame(Own, cut);

		// Unloading mid-readback must restore both looks, remove the blanket, destroy the cut mesh
		// and leave the body's target at Vertex alone.
		m_host.Unload();
		Assert.Same(Own, Shown(w => w.m_new));
		Assert.Same(Own, Shown(w => w.m_worn));
		Assert.Null(m_piece.transform.Find("DoubleBed_blanket1"));
		Assert.False(cut);
		Assert.Equal(GraphicsBuffer.Target.Vertex, body.vertexBufferTarget);
	}
}
