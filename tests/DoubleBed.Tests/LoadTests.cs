/*
 * Tests loading and unloading the plugin through the Host: the loaded message and the patch on
 * Bed.Awake, settings read from or written to the config file, the split of dragon beds into two
 * sides with cut colliders, and that unloading puts the beds back and removes every patch. Each
 * test owns a Host in a using, so the engine, console and config folder are reset when it ends.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DoubleBed.Tests;

public class LoadTests
{
	[Fact]
	public void LoaderAwakesThePluginWhichPatchesAndSaysLoaded()
	{
		using var host = new Host();
		host.Load();
		Assert.Contains("[Info: Double Dragon Bed] Double Dragon Bed 1.0.3 loaded", host.Log.ToString());
		Assert.DoesNotContain("not active", host.Log.ToString());
		Assert.Contains(DoubleBedPlugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Bed), nameof(Bed.Awake))).Owners);
	}

	[Fact]
	public void SettingsComeFromTheFileAndAMissingFileIsWritten()
	{
		// Each Host has a fresh folder, so this first load finds no file and writes the defaults.
		using (var host = new Host())
		{
			host.Load();
			string written = File.ReadAllText(host.ConfigFile);
			Assert.Contains("[Blankets]", written);
			Assert.Contains("Enabled = True", written);
			Assert.Contains("## The fur draped over a side's edge", written);
			Assert.True(Settings.Blankets.Value);
		}
		using (var host = new Host())
		{
			// This second Host's file exists before loading and turns blankets off.
			Directory.CreateDirectory(host.ConfigFolder);
			File.WriteAllText(host.ConfigFile, "[Blankets]\nEnabled = false\n");
			host.Load();
			Assert.False(Settings.Blankets.Value);
		}
	}

	/// <summary>
	/// The box's x range in the piece's local space: its centre carried through world space, plus
	/// or minus half its unscaled size.x, which holds for boxes aligned with the piece.
	/// </summary>
	static (float lo, float hi) Span(GameObject piece, BoxCollider box)
	{
		Vector3 centre = piece.transform.InverseTransformPoint(box.transform.TransformPoint(box.center));
		// Rounded to a tenth of a millimetre, below the float noise of the turned transforms.
		return (MathF.Round(centre.x - box.size.x / 2, 4) + 0f, MathF.Round(centre.x + box.size.x / 2, 4) + 0f);
	}

	static void AssertSplit(GameObject piece)
	{
		Transform side = piece.transform.Find(BedSides.SideName);
		Assert.NotNull(side);
		Assert.NotNull(side.GetComponent<Bed>());
		Assert.NotNull(side.GetComponent<BedSide>());
		Bed first = piece.GetComponent<Bed>(), second = side.GetComponent<Bed>();
		Vector3 middle = piece.transform.Find(BedSides.SideName + "/" + BedSides.MiddleName).position;
		// The two sides' spawn points lie 1.1 apart, to three decimals, with the middle point
		// halfway and side 1 at negative local x.
		Assert.Equal(1.1f, Vector3.Distance(first.m_spawnPoint.position, second.m_spawnPoint.position), 3);
		Assert.Equal(middle, (first.m_spawnPoint.position + second.m_spawnPoint.position) * 0.5f);
		Assert.True(piece.transform.InverseTransformPoint(first.m_spawnPoint.position).x < 0);
		var boxes = piece.GetComponentsInChildren<BoxCollider>().Where(b => !b.isTrigger).Select(b => (b.name, span: Span(piece, b))).ToList();
		// The root's box and the headboard are cut at x = 0; the post, wholly on side 1, is not.
		Assert.Equal(5, boxes.Count);
		Assert.Contains(boxes, b => b.name == "collider_side2" && b.span.lo == 0 && b.span.hi > 1);
		Assert.Contains(boxes, b => b.name == "headboard" && b.span.lo == 0);
		Assert.Contains(boxes, b => b.name == "headboard" && b.span.hi == 0);
		Assert.Contains(boxes, b => b.name == "post" && b.span.hi - b.span.lo > 0.09f);
		// The trigger stays whole across both sides, from -1.2 to 1.2.
		var trigger = piece.GetComponentsInChildren<BoxCollider>().Single(b => b.isTrigger);
		Assert.Equal((-1.2f, 1.2f), Span(piece, trigger));
	}

	[Fact]
	public void DragonBedsAreSplitOnceAndOtherBedsLeftAlone()
	{
		using var host = new Host();
		GameObject before = Host.Place("piece_bed02");
		host.Load();
		GameObject after = Host.Place("piece_bed02");
		GameObject single = Host.Place("bed");
		AssertSplit(before);
		AssertSplit(after);
		// Running Awake again must not add a second side.
		after.GetComponent<Bed>().Awake();
		Assert.Single(after.GetComponentsInChildren<BedSide>());
		Assert.Single(single.GetComponentsInChildren<Bed>());
		// The one-person bed's box still ends at 0.5.
		Assert.Equal(0.5f, Span(single, single.GetComponent<BoxCollider>()).hi);
	}

	[Fact]
	public void UnloadingPutsTheBedsBackAndUnpatches()
	{
		using var host = new Host();
		host.Load();
		GameObject piece = Host.Place("piece_bed02");
		host.Unload();
		GameObject prefab = ZNetScene.instance.GetPrefab("piece_bed02");
		Assert.Null(piece.transform.Find(BedSides.SideName));
		Assert.Empty(UnityEngine.Object.FindObjectsByType<BedSide>(FindObjectsInactive.Include, FindObjectsSortMode.None));
		var have = piece.GetComponentsInChildren<BoxCollider>();
		// The prefab's list includes inactive boxes; the piece's must match it in order, centre
		// and size.
		var want = prefab.GetComponentsInChildren<BoxCollider>(true);
		Assert.Equal(want.Select(b => (b.center, b.size)), have.Select(b => (b.center, b.size)));
		Assert.Equal(prefab.GetComponent<Bed>().m_spawnPoint.localPosition, piece.GetComponent<Bed>().m_spawnPoint.localPosition);
		// No patched method may still list the plugin's guid among its owners.
		Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(DoubleBedPlugin.Guid));
	}
}
