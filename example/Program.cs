// The start: the engine and game stand-ins come up, the loader stand-in loads the built plugin from
// a plugins folder, a dragon bed and a one-person bed are placed, and a few frames run.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

string here = AppContext.BaseDirectory;
new GameObject("_ZNetScene").AddComponent<ZNetScene>();
var loader = new Chainloader(Path.Combine(here, "plugins"), Path.Combine(here, "config"));

GameObject dragon = ZNetScene.instance.Place("piece_bed02", new Vector3(10, 0, 5), Quaternion.Euler(0, 90, 0));
GameObject single = ZNetScene.instance.Place("bed", new Vector3(-4, 0, 0), Quaternion.identity);
for (int i = 0; i < 5; i++) Engine.Frame();

foreach (GameObject piece in new[] { dragon, single })
{
	Console.WriteLine($"{Utils.GetPrefabName(piece)} at {piece.transform.position}:");
	foreach (Bed bed in piece.GetComponentsInChildren<Bed>())
		Console.WriteLine($"  side {bed.name}: spawn point {bed.m_spawnPoint.position}, local {piece.transform.InverseTransformPoint(bed.m_spawnPoint.position)}");
	Transform middle = piece.transform.Find("DoubleBed_side2/spawnpoint_both");
	if (middle) Console.WriteLine($"  spawnpoint_both: {middle.position}");
	foreach (BoxCollider box in piece.GetComponentsInChildren<BoxCollider>())
	{
		Vector3 centre = piece.transform.InverseTransformPoint(box.transform.TransformPoint(box.center));
		Console.WriteLine($"  collider {box.name}{(box.isTrigger ? " (trigger)" : "")}: local x {centre.x - box.size.x / 2:F2} to {centre.x + box.size.x / 2:F2}");
	}
}
loader.Unload();
