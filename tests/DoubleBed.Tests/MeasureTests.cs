/*
 * Tests Measure, which takes the shape of a player lying at a bed point into a height field: the
 * constructor loads the plugin, sets a spawn point 0.5 up under a bare bed object and attaches the
 * player there, and each test polls a Measure once per engine frame until done. Meshes made
 * unreadable with UploadMeshData(true), or a hidden body, force the readback, skeleton or box
 * paths that Report names.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace DoubleBed.Tests;

/// <summary>Job 11: a player lying at a bed point, measured as a blanket measures them.</summary>
public sealed class MeasureTests : IDisposable
{
	readonly Host m_host = new();
	readonly Transform m_bed = new GameObject("bed").transform;
	readonly Player m_player = Player.Create("Sigrid");
	readonly Field m_body = Drape.NewField();

	public MeasureTests()
	{
		m_host.Load();
		var point = new GameObject("spawnpoint").transform;
		point.SetParent(m_bed, false);
		point.localPosition = new Vector3(0, 0.5f, 0);
		m_player.AttachStart(point, m_bed.gameObject);
	}

	public void Dispose() => m_host.Dispose();

	T Part<T>(string name) where T : Component => m_player.m_visual.GetComponentsInChildren<T>().Single(c => c.name == name);

	/// <summary>
	/// The offset matches the spawn point's local position.
	/// </summary>
	Measure Start() => Measure.Start(m_player, m_bed, m_body, new Vector3(0, 0.5f, 0));

	/// <summary>Polls once a frame, as a blanket does, and counts the frames it took.</summary>
	int Finish(Measure measure, float step = 1f / 30f)
	{
		int frames = 0;
		// Polls before each frame, so a first poll that finishes returns 0; gives up at 100
		// frames.
		for (; !measure.Poll() && frames < 100; frames++) Engine.Frame(step);
		return frames;
	}

	[Fact]
	public void ReadableMeshesAreTakenAndHairBeardAndHelmetLeftOut()
	{
		Measure measure = Start();
		Assert.Equal(0, Finish(measure));
		Assert.Contains("body: skinned here", measure.Report);
		Assert.Contains("gear: read", measure.Report);
		Assert.DoesNotContain("skeleton", measure.Report);
		foreach (string part in new[] { "hair", "beard", "helmet" }) Assert.DoesNotContain(part, measure.Report);
		// The hips lie 0.62 up; the body reaches 0.13 above them, the gear on the chest to 0.89.
		Assert.InRange(m_body.H.Max(), 0.85f, 0.9f);
	}

	[Fact]
	public void AnUnreadableVisibleBodyIsReadBackFramesLater()
	{
		var body = Part<SkinnedMeshRenderer>("body");
		body.sharedMesh.UploadMeshData(true);
		Measure measure = Start();
		// Reading the body back takes between 2 and 10 frames, after which its buffer target is
		// Vertex again.
		Assert.InRange(Finish(measure), 2, 10);
		Assert.Contains("body: read back from the graphics card", measure.Report);
		Assert.InRange(m_body.H.Max(), 0.85f, 0.9f);
		Assert.Equal(GraphicsBuffer.Target.Vertex, body.vertexBufferTarget);
	}

	[Fact]
	public void TheSkeletonStandsInForAHiddenBodyOrALateAnswer()
	{
		var body = Part<SkinnedMeshRenderer>("body");
		body.sharedMesh.UploadMeshData(true);
		body.forceRenderingOff = true;
		Measure hidden = Start();
		Finish(hidden);
		Assert.Contains("body: not drawn now (hidden, or out of view): the skeleton stands in", hidden.Report);
		Assert.InRange(m_body.H.Max(), 0.85f, 0.9f);

		body.forceRenderingOff = false;
		Measure late = Start();
		// Two-second frames let engine time run past the wait before the graphics card answers.
		Finish(late, 2f);
		Assert.Contains("the graphics card did not answer in time: the skeleton stands in", late.Report);
	}

	[Fact]
	public void AnUnreadablePlainMeshGivesItsBox()
	{
		// An unreadable plain mesh falls back to its bounding box.
		Part<MeshFilter>("gear").sharedMesh.UploadMeshData(true);
		Measure measure = Start();
		Finish(measure);
		Assert.Contains("gear: its box (cannot be read)", measure.Report);
	}
}
