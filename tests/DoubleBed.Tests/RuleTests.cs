/*
 * Unit tests for the geometry the blankets rest on: the Field height grid, a Sheet built from a
 * small mesh grid, Drape's laying, rolling and tucking, BedParts' reading of the dragon bed mesh,
 * and Blankets.ModelOf refusing meshes. The last two tests take the prefab mesh from a Host; the
 * rest build their own inputs.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace DoubleBed.Tests;

/// <summary>The rules that the blankets rest on: the height field, the drape, the sheet and the
/// bed's parts.</summary>
public class RuleTests
{
	static Field Flat(float height)
	{
		// Ten by ten cells of 0.1, indexed row * Nx + column.
		var f = new Field(0, 0, 1, 1, 0.1f);
		f.Fill(height);
		return f;
	}

	[Fact]
	public void FieldRastersTrianglesClosesHollowsSlopesAndSamplesAtTheEdge()
	{
		Field f = Flat(0);
		// Height equal to x over the half below the diagonal x + z = 1.
		f.Triangle(new Vector3(0, 0, 0), new Vector3(1, 1, 0), new Vector3(0, 0, 1));
		// Cell (5, 0) has its centre at x 0.55, z 0.05, below the diagonal, so its height is 0.55;
		// cell (9, 9) lies above it and stays 0.
		Assert.Equal(0.55f, f.H[0 * f.Nx + 5], 4);
		Assert.Equal(0f, f.H[9 * f.Nx + 9]);

		f = Flat(1);
		f.H[44] = 0;
		f.H[0] = 3;
		// Closing with radius 1 raises the low cell to its neighbours' 1 but leaves the peak and
		// its neighbour as they were.
		f.Close(1, new float[f.H.Length]);
		Assert.Equal(1f, f.H[44]);
		Assert.Equal(3f, f.H[0]);
		Assert.Equal(1f, f.H[1]);

		f = Flat(0);
		f.H[55] = 1;
		// With a slope of 1.2 a peak of 1 falls 0.12 per 0.1 cell: 0.88 next to it, 0.76 two cells
		// on.
		f.Slope(1.2f);
		Assert.Equal(0.88f, f.H[56], 4);
		Assert.Equal(0.76f, f.H[57], 4);
		Assert.Equal(0.88f, f.H[65], 4);

		// Outside the field the nearest edge's height is taken; at a cell's centre, the cell's own.
		Assert.Equal(f.H[55], f.Sample(0.55f, 0.55f), 4);
		Assert.Equal(f.H[59], f.Sample(5f, 0.55f), 3);
		Assert.Equal(f.H[0], f.Sample(-3f, -3f), 4);
	}

	static Sheet Grid(bool mirrored)
	{
		// A 1 by 2 sheet lying at 0.47, four by three quads, its uv across mirrored when asked.
		var v = new System.Collections.Generic.List<Vector3>();
		var uv = new System.Collections.Generic.List<Vector2>();
		var part = new Part();
		var tris = new System.Collections.Generic.List<int>();
		for (int j = 0; j <= 3; j++)
			for (int i = 0; i <= 4; i++)
			{
				v.Add(new Vector3(0.3f + i * 0.25f, 0.47f, j * 2f / 3));
				uv.Add(new Vector2(mirrored ? 1 - i / 4f : i / 4f, j / 3f));
			}
		for (int j = 0; j < 3; j++)
			for (int i = 0; i < 4; i++)
			{
				// a is the quad's lower left vertex, in rows of 5.
				int a = j * 5 + i;
				part.Triangles.Add(tris.Count / 3);
				part.Triangles.Add(tris.Count / 3 + 1);
				tris.AddRange(new[] { a, a + 5, a + 1, a + 1, a + 5, a + 6 });
			}
		return Sheet.From(v.ToArray(), uv.ToArray(), tris.ToArray(), part, 1);
	}

	[Fact]
	public void SheetFlattensAMirroredUvLayoutOntoTheModel()
	{
		Sheet sheet = Grid(true);
		// The uv is mirrored across, yet the flattened layout matches the rest positions' x and z.
		Assert.True(sheet.FitError < 0.001f, "fit error " + sheet.FitError);
		Assert.Equal(0, sheet.FacingDown);
		for (int k = 0; k < sheet.Rest.Length; k++)
		{
			Assert.Equal(sheet.Rest[k].x, sheet.Flat[k].x, 3);
			Assert.Equal(sheet.Rest[k].z, sheet.Flat[k].y, 3);
		}
	}

	[Fact]
	public void DrapeKeepsTheStretchInBoundsTucksOneSideAndRolls()
	{
		Sheet sheet = Grid(false);
		Field f = Drape.NewField();
		f.Fill(0.45f);
		var laid = new Vector3[sheet.Rest.Length];
		Assert.Equal(Drape.MaxStretch, Drape.Lay(sheet, f, new Cover { CentreX = 0.8f, TopZ = -2, FootZ = 1.4f }, laid));
		Assert.Equal(Drape.MinStretch, Drape.Lay(sheet, f, new Cover { CentreX = 0.8f, TopZ = 0.5f, FootZ = 1.4f }, laid));
		// From -0.5 to 1.4 is 1.9 along a sheet 2 long: 1.9 / 2 = 0.95; tops at -2 and 0.5 land on
		// the stretch limits.
		float stretch = Drape.Lay(sheet, f, new Cover { CentreX = 0.8f, TopZ = -0.5f, FootZ = 1.4f }, laid);
		Assert.Equal(0.95f, stretch, 4);
		Assert.All(laid, p => Assert.InRange(p.z, -0.5001f, 1.4001f));

		// Rolled to nothing laid flat, the sheet winds round an axis at its foot, resting on the bed.
		var rolled = new Vector3[laid.Length];
		var cover = new Cover { CentreX = 0.8f, TopZ = -0.5f, FootZ = 1.4f };
		// Rolled by the full laid length 1.9 it stays as laid; at 0 it winds up near the foot.
		Drape.Roll(sheet, f, cover, stretch, laid, 1.9f, rolled);
		Assert.Equal(laid, rolled);
		Drape.Roll(sheet, f, cover, stretch, laid, 0, rolled);
		Assert.All(rolled, p => Assert.InRange(p.z, 1.25f, 1.55f));
		Assert.All(rolled, p => Assert.InRange(p.y, 0.449f, 0.75f));

		Field tucked = Drape.NewField();
		tucked.Fill(0.45f);
		// Tucked on side -1 at 0.06: the field at 0.5 is untouched, while at -0.04, 0.1 past the
		// line, it is 0.3 lower.
		Drape.Tuck(tucked, new Cover { TuckSide = -1, TuckX = 0.06f });
		Assert.Equal(0.45f, tucked.Sample(0.5f, 0));
		Assert.Equal(0.45f - 0.3f, tucked.Sample(-0.04f, 0), 2);
	}

	[Fact]
	public void BedPartsFindOneFurASideAndCutTheirTriangles()
	{
		using var host = new Host();
		Mesh mesh = Host.DragonBedMesh;
		int[] tris = mesh.triangles;
		BedParts parts = BedParts.Read(mesh.vertices, tris, out string why);
		Assert.Null(why);
		Assert.True(parts.Parts[parts.Fur1].Centre.x < 0 && parts.Parts[parts.Fur2].Centre.x > 0);
 		// Only the frame is ground: the pillows and the headboard rise above 0.6.
		Assert.Equal(1, Enumerable.Range(0, parts.Parts.Count).Count(parts.IsGround));

		// Cutting side 1's fur removes exactly its triangles and keeps the order of those before
		// its first one.
		int[] without1 = parts.TrianglesWithout(tris, true, false);
		Assert.Equal(tris.Length - parts.Parts[parts.Fur1].Triangles.Count * 3, without1.Length);
		Assert.Equal(tris.Take(parts.Parts[parts.Fur1].Triangles.Min() * 3), without1.Take(parts.Parts[parts.Fur1].Triangles.Min() * 3));
		Assert.Equal(tris.Length - 2 * 48 * 3, parts.TrianglesWithout(tris, true, true).Length);

		Assert.Null(BedParts.Read(mesh.vertices, without1, out why));
		Assert.Equal("5 pieces, 0 fur(s) on side 1 and 1 on side 2 (one each expected)", why);
	}

	[Fact]
	public void MeshesThatCannotBeSplitAreRefusedOnceEach()
	{
		using var host = new Host();
		host.Load();
		// Copies, so the prefab mesh is untouched; the two-submesh copy is refused twice but
		// logged once.
		Mesh two = Object.Instantiate(Host.DragonBedMesh);
		two.subMeshCount = 2;
		Assert.Null(Blankets.ModelOf(two));
		Assert.Null(Blankets.ModelOf(two));
		Mesh bare = Object.Instantiate(Host.DragonBedMesh);
		bare.SetTriangles(bare.triangles.Take(48 * 3).ToArray(), 0);
		Assert.Null(Blankets.ModelOf(bare));
		string log = host.Log.ToString();
		Assert.Single(log.Split('\n'), l => l.Contains("2 submeshes"));
		Assert.Contains("0 fur(s) on side 1 and 0 on side 2", log);
	}
}
