// The start: the engine and game stand-ins come up, the loader stand-in loads the built plugin from
// a plugins folder, two dragon beds and a one-person bed are placed, and a few frames run.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

// Plugins are read from, and settings written to, folders beside the built program.
string here = AppContext.BaseDirectory;
PlayerProfile astrid = new(101, "Astrid"), bjorn = new(202, "Bjorn");
// The game and the scene object are made before the loader, so they already exist when each
// plugin's Awake runs inside the loader's constructor.
new Game(astrid);
new GameObject("_ZNetScene").AddComponent<ZNetScene>();
// The plugins folder must exist, because Directory.GetFiles throws on a missing folder; the config
// folder is created if needed.
var loader = new Chainloader(Path.Combine(here, "plugins"), Path.Combine(here, "config"));

// Both dragon beds are turned 90° about y and sit 4 units apart along z. They are placed after the
// plugins have woken.
GameObject dragon = ZNetScene.instance.Place("piece_bed02", new Vector3(10, 0, 5), Quaternion.Euler(0, 90, 0));
GameObject single = ZNetScene.instance.Place("bed", new Vector3(-4, 0, 0), Quaternion.identity);
GameObject otherDragon = ZNetScene.instance.Place("piece_bed02", new Vector3(10, 0, 9), Quaternion.Euler(0, 90, 0));
for (int i = 0; i < 5; i++) Engine.Frame();

foreach (GameObject piece in new[] { dragon, single })
{
	Console.WriteLine($"{Utils.GetPrefabName(piece)} at {piece.transform.position}:");
	foreach (Bed bed in piece.GetComponentsInChildren<Bed>())
		Console.WriteLine($"  side {bed.name}: spawn point {bed.m_spawnPoint.position}, local {piece.transform.InverseTransformPoint(bed.m_spawnPoint.position)}");
	// Find gives null if any name on the path is missing, and the Object bool test turns that into
	// false, so a piece without this child prints nothing.
	Transform middle = piece.transform.Find("DoubleBed_side2/spawnpoint_both");
	if (middle) Console.WriteLine($"  spawnpoint_both: {middle.position}");
	foreach (BoxCollider box in piece.GetComponentsInChildren<BoxCollider>())
	{
		// The box centre goes from the box's frame to world space and then into the piece's frame.
		// The half-size is added unrotated and unscaled, so the x range holds only where the box
		// is aligned with the piece at unit scale.
		Vector3 centre = piece.transform.InverseTransformPoint(box.transform.TransformPoint(box.center));
		Console.WriteLine($"  collider {box.name}{(box.isTrigger ? " (trigger)" : "")}: local x {centre.x - box.size.x / 2:F2} to {centre.x + box.size.x / 2:F2}");
	}
}
// Two players at one machine take turns: each claims one side, then Bjorn lies down in his.
Bed side1 = dragon.GetComponent<Bed>(), side2 = dragon.transform.Find("DoubleBed_side2").GetComponent<Bed>();
Player astridPlayer = Player.Create("Astrid"), bjornPlayer = Player.Create("Bjorn");
side1.Interact(astridPlayer, false, false);
Game.instance.SetPlayerProfile(bjorn);
side2.Interact(bjornPlayer, false, false);
side2.Interact(bjornPlayer, false, false);
Engine.Frame();
Console.WriteLine($"side 1 owned by {side1.GetOwnerName()}, side 2 owned by {side2.GetOwnerName()}");
// An owner id of 0 counts as unclaimed.
string Owner(Bed bed) => bed.GetOwner() == 0 ? "unclaimed" : "owned by " + bed.GetOwnerName();
Console.WriteLine($"the second dragon bed: side 1 {Owner(otherDragon.GetComponent<Bed>())}, side 2 {Owner(otherDragon.transform.Find("DoubleBed_side2").GetComponent<Bed>())}");
Console.WriteLine($"Bjorn in bed: {bjornPlayer.InBed()}, at {bjornPlayer.transform.position} (side 2's point {side2.m_spawnPoint.position})");
Console.WriteLine($"hover text of side 2 for Bjorn:\n{side2.GetHoverText()}");
Console.WriteLine($"hover text of side 1 for Bjorn:\n{side1.GetHoverText()}");

// Bjorn sleeps a few seconds under the camera's eye, then gets up.
var camera = new GameObject("camera").AddComponent<GameCamera>();
camera.transform.position = dragon.transform.position + new Vector3(3, 2, 3);
void Look(string when)
{
	var wear = dragon.GetComponent<WearNTear>();
	Mesh shown = wear.m_new.GetComponent<MeshFilter>().sharedMesh;
	// Triangle indices come in threes, so 36 indices print as 12 triangles.
	Console.WriteLine($"{when}: the bed's new look shows '{shown.name}', {shown.triangles.Length / 3} triangles");
	foreach (string name in new[] { "DoubleBed_blanket1", "DoubleBed_blanket2" })
	{
		Transform blanket = dragon.transform.Find(name);
		// A blanket that is missing, or switched off on its own object, is reported as lying in
		// the bed.
		if (blanket == null || !blanket.gameObject.activeSelf) { Console.WriteLine($"  {name}: in the bed"); continue; }
		Vector3[] v = blanket.GetComponent<MeshFilter>().sharedMesh.vertices;
		float top = v.Max(p => p.y), foot = v.Max(p => p.z), head = v.Min(p => p.z);
		Console.WriteLine($"  {name}: out, from z {head:F2} to {foot:F2}, up to {top:F2} high (the fur lay at 0.47)");
	}
}
Look("before sleeping");
// 150 frames of 1/30 s make the 5 s named below; the 60 frames further on make 2 s.
for (int i = 0; i < 150; i++) Engine.Frame();
Look("after 5 s asleep");
bjornPlayer.AttachStop();
for (int i = 0; i < 60; i++) Engine.Frame();
Look("2 s after getting up");

// Unloading destroys each plugin's object at once, which runs its OnDestroy.
loader.Unload();
