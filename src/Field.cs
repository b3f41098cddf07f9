/*
 * A height map over a rectangle of the bed's local x/z plane, with heights stored row by row along
 * z, so a cell (i, j) sits at H[j * Nx + i]. The shape methods (Triangle, Point, Sphere, Capsule,
 * Box) only ever raise cells through Raise, so drawing many shapes builds their upper envelope
 * over whatever the field was filled with. The filters (Close, Slope, Dilate, Blur) then reshape H
 * in place, taking a scratch array that must hold at least H.Length values. Sample reads the
 * result back as a smooth surface.
 */
using UnityEngine;

namespace DoubleBed;

/// <summary>A height map over the bed's local x/z plane, one height per square cell.</summary>
internal sealed class Field
{
	public readonly float X0;
	public readonly float Z0;
	public readonly float Cell;
	public readonly int Nx;
	public readonly int Nz;
	public readonly float[] H;

	public Field(float x0, float z0, float x1, float z1, float cell)
	{
		X0 = x0;
		Z0 = z0;
		Cell = cell;
		// CeilToInt rounds up, so a partial cell at the far edge still gets its own column or row.
		Nx = Mathf.CeilToInt((x1 - x0) / cell);
		Nz = Mathf.CeilToInt((z1 - z0) / cell);
		H = new float[Nx * Nz];
	}

	/// <summary>
	/// Rebuilds the extents from the other field's cell counts and cell size.
	/// </summary>
	public Field(Field like) : this(like.X0, like.Z0, like.X0 + like.Nx * like.Cell, like.Z0 + like.Nz * like.Cell, like.Cell)
	{
	}

	/// <summary>The x of a cell's centre.</summary>
	public float X(int i) => X0 + (i + 0.5f) * Cell;

	/// <summary>The z of a cell's centre.</summary>
	public float Z(int j) => Z0 + (j + 0.5f) * Cell;

	public void Fill(float value)
	{
		for (var k = 0; k < H.Length; k++) H[k] = value;
	}

	public void CopyFrom(Field other)
	{
		// Copies H.Length values, so the other field must have at least as many cells, or
		// Array.Copy throws.
		System.Array.Copy(other.H, H, H.Length);
	}

	/// <summary>Raises every cell whose centre lies under the triangle to its height there.</summary>
	public void Triangle(Vector3 a, Vector3 b, Vector3 c)
	{
		// Twice the triangle's signed area in x/z. A near-zero value means a triangle seen edge-on
		// from above, and it is skipped before it would be divided by.
		var area = (b.x - a.x) * (c.z - a.z) - (c.x - a.x) * (b.z - a.z);
		if (Mathf.Abs(area) < 1e-9f) return;
		var i0 = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(a.x, Mathf.Min(b.x, c.x)) - X0) / Cell));
		var i1 = Mathf.Min(Nx - 1, Mathf.FloorToInt((Mathf.Max(a.x, Mathf.Max(b.x, c.x)) - X0) / Cell));
		var j0 = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(a.z, Mathf.Min(b.z, c.z)) - Z0) / Cell));
		var j1 = Mathf.Min(Nz - 1, Mathf.FloorToInt((Mathf.Max(a.z, Mathf.Max(b.z, c.z)) - Z0) / Cell));
		for (var j = j0; j <= j1; j++)
		{
			var z = Z(j);
			for (var i = i0; i <= i1; i++)
			{
				var x = X(i);
				// u and v are the barycentric weights of b and c. The small negative tolerance
				// lets cells centred exactly on a shared edge count for both triangles, so no gaps
				// open between them.
				var u = ((x - a.x) * (c.z - a.z) - (c.x - a.x) * (z - a.z)) / area;
				var v = ((b.x - a.x) * (z - a.z) - (x - a.x) * (b.z - a.z)) / area;
				var w = 1f - u - v;
				if (w >= -0.0001f && u >= -0.0001f && v >= -0.0001f)
				{
					Raise(i, j, w * a.y + u * b.y + v * c.y);
				}
			}
		}
	}

	/// <summary>Raises a square of cells around a point to the point's height.</summary>
	public void Point(Vector3 p, int cells)
	{
		var pi = Mathf.FloorToInt((p.x - X0) / Cell);
		var pj = Mathf.FloorToInt((p.z - Z0) / Cell);
		// Covers a square of 2 * cells + 1 cells on each side, clipped to the field.
		for (var j = Mathf.Max(0, pj - cells); j <= Mathf.Min(Nz - 1, pj + cells); j++)
		{
			for (var i = Mathf.Max(0, pi - cells); i <= Mathf.Min(Nx - 1, pi + cells); i++)
			{
				Raise(i, j, p.y);
			}
		}
	}

	/// <summary>Raises the cells under a sphere to its top surface.</summary>
	public void Sphere(Vector3 c, float radius)
	{
		var i0 = Mathf.Max(0, Mathf.FloorToInt((c.x - radius - X0) / Cell));
		var i1 = Mathf.Min(Nx - 1, Mathf.FloorToInt((c.x + radius - X0) / Cell));
		var j0 = Mathf.Max(0, Mathf.FloorToInt((c.z - radius - Z0) / Cell));
		var j1 = Mathf.Min(Nz - 1, Mathf.FloorToInt((c.z + radius - Z0) / Cell));
		for (var j = j0; j <= j1; j++)
		{
			for (var i = i0; i <= i1; i++)
			{
				var dx = X(i) - c.x;
				var dz = Z(j) - c.z;
				var left = radius * radius - dx * dx - dz * dz;
				// The sphere's top surface over the cell's centre: c.y plus the root of what is
				// left of r² after dx² + dz².
				if (left >= 0f) Raise(i, j, c.y + Mathf.Sqrt(left));
			}
		}
	}

	/// <summary>A capsule as spheres along its axis, one per cell of length.</summary>
	public void Capsule(Vector3 a, Vector3 b, float radius)
	{
		// Places steps + 1 spheres. When a equals b, steps is 1, so the same sphere is simply
		// drawn twice.
		var steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b) / Cell));
		for (var s = 0; s <= steps; s++)
		{
			Sphere(Vector3.Lerp(a, b, (float)s / steps), radius);
		}
	}

	/// <summary>Raises the cells under a box to its top.</summary>
	public void Box(Vector3 min, Vector3 max)
	{
		var i0 = Mathf.Max(0, Mathf.FloorToInt((min.x - X0) / Cell));
		var i1 = Mathf.Min(Nx - 1, Mathf.FloorToInt((max.x - X0) / Cell));
		var j0 = Mathf.Max(0, Mathf.FloorToInt((min.z - Z0) / Cell));
		var j1 = Mathf.Min(Nz - 1, Mathf.FloorToInt((max.z - Z0) / Cell));
		for (var j = j0; j <= j1; j++)
		{
			for (var i = i0; i <= i1; i++)
			{
				Raise(i, j, max.y);
			}
		}
	}

	void Raise(int i, int j, float y)
	{
		var k = j * Nx + i;
		if (y > H[k]) H[k] = y;
	}

	/// <summary>A morphological closing: a max filter then a min filter, along x and along z.</summary>
	public void Close(int cells, float[] scratch)
	{
		// A max filter along x and then along z, followed by a min filter along x and then along
		// z. This fills dips narrower than about 2 * cells + 1 cells but leaves broad shapes as
		// they are.
		Window(H, scratch, cells, true, true);
		Window(scratch, H, cells, true, false);
		Window(H, scratch, cells, false, true);
		Window(scratch, H, cells, false, false);
	}

	/// <summary>Lets no cell fall more than the rise per unit of length below its neighbours.</summary>
	public void Slope(float rise)
	{
		// For example, with a rise of 1.2 and a cell of 0.02, the step is 0.024. A lone cell at
		// height 1 among zeros makes its neighbours at least 0.976, the next ones 0.952, and so
		// on, forming a cone.
		var step = rise * Cell;
		for (var j = 0; j < Nz; j++)
		{
			// Running the passes forward and then backward lets a raise spread in both directions
			// along each row; the column passes below do the same along z.
			for (var i = 1; i < Nx; i++)
			{
				H[j * Nx + i] = Mathf.Max(H[j * Nx + i], H[j * Nx + i - 1] - step);
			}
			for (var i = Nx - 2; i >= 0; i--)
			{
				H[j * Nx + i] = Mathf.Max(H[j * Nx + i], H[j * Nx + i + 1] - step);
			}
		}
		for (var i = 0; i < Nx; i++)
		{
			for (var j = 1; j < Nz; j++)
			{
				H[j * Nx + i] = Mathf.Max(H[j * Nx + i], H[(j - 1) * Nx + i] - step);
			}
			for (var j = Nz - 2; j >= 0; j--)
			{
				H[j * Nx + i] = Mathf.Max(H[j * Nx + i], H[(j + 1) * Nx + i] - step);
			}
		}
	}

	public void Dilate(int cells, float[] scratch)
	{
		// A max filter along x and then along z, which widens raised areas into squares of 2 *
		// cells + 1 cells.
		Window(H, scratch, cells, true, true);
		Window(scratch, H, cells, true, false);
	}

	public void Blur(int cells, int passes, float[] scratch)
	{
		for (var pass = 0; pass < passes; pass++)
		{
			Mean(H, scratch, cells, true);
			Mean(scratch, H, cells, false);
		}
	}

	void Window(float[] from, float[] to, int r, bool max, bool alongX)
	{
		var length = alongX ? Nx : Nz;
		var lines = alongX ? Nz : Nx;
		for (var line = 0; line < lines; line++)
		{
			for (var k = 0; k < length; k++)
			{
				var best = max ? float.MinValue : float.MaxValue;
				// Near the ends the window is cut off rather than padded, so edge cells see fewer
				// neighbours.
				for (var n = Mathf.Max(0, k - r); n <= Mathf.Min(length - 1, k + r); n++)
				{
					var value = from[alongX ? line * Nx + n : n * Nx + line];
					best = max ? Mathf.Max(best, value) : Mathf.Min(best, value);
				}
				to[alongX ? line * Nx + k : k * Nx + line] = best;
			}
		}
	}

	void Mean(float[] from, float[] to, int r, bool alongX)
	{
		var length = alongX ? Nx : Nz;
		var lines = alongX ? Nz : Nx;
		for (var line = 0; line < lines; line++)
		{
			for (var k = 0; k < length; k++)
			{
				var sum = 0f;
				var count = 0;
				for (var n = Mathf.Max(0, k - r); n <= Mathf.Min(length - 1, k + r); n++)
				{
					sum += from[alongX ? line * Nx + n : n * Nx + line];
					count++;
				}
				// count shrinks at the edges in the same way, so the mean there averages fewer
				// cells.
				to[alongX ? line * Nx + k : k * Nx + line] = sum / count;
			}
		}
	}

	/// <summary>The height at a point, bilinear between cell centres and clamped to the field.</summary>
	public float Sample(float x, float z)
	{
		// The clamp to Nx - 1.001 keeps i + 1 inside the row. For example, x = X0 + 1.5 * Cell
		// gives fx = 1, so i = 1 and tx = 0, which returns exactly the height at the centre of
		// cell 1.
		var fx = Mathf.Clamp((x - X0) / Cell - 0.5f, 0f, Nx - 1.001f);
		var fz = Mathf.Clamp((z - Z0) / Cell - 0.5f, 0f, Nz - 1.001f);
		var i = (int)fx;
		var j = (int)fz;
		var tx = fx - i;
		var tz = fz - j;
		var near = Mathf.Lerp(H[j * Nx + i], H[j * Nx + i + 1], tx);
		var far = Mathf.Lerp(H[(j + 1) * Nx + i], H[(j + 1) * Nx + i + 1], tx);
		return Mathf.Lerp(near, far, tz);
	}
}
