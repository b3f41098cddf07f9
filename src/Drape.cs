using System.Collections.Generic;
using UnityEngine;

namespace DoubleBed;

/// <summary>Shapes the surface a blanket lies on and lays or rolls a sheet over it.</summary>
internal static class Drape
{
	public const float Cell = 0.02f;
	public const float Gap = 0.035f;
	public const int CloseCells = 8;
	public const int BlurCells = 2;
	public const int BlurPasses = 2;
	public const float MinStretch = 0.85f;
	public const float MaxStretch = 1.3f;
	public const float Across = 1.2f;
	public const float Flank = 1.2f;
	public const float Floor = 0.02f;
	public const float RollCore = 0.025f;
	public const float RollLayer = 0.009f;

	public static Field NewField()
	{
		// A 3 by 3.2 area in the bed's local x/z, giving 150 by 160 cells of 0.02.
		return new Field(-1.5f, -1.3f, 1.5f, 1.9f, Cell);
	}

	/// <summary>The surface over ground and body: the body kept a gap below, closed,
	/// sloped, widened and smoothed, and never below the ground.</summary>
	public static void Shape(Field ground, Field body, Field into, float[] scratch)
	{
		var groundH = ground.H;
		var bodyH = body.H;
		var h = into.H;
		for (var k = 0; k < h.Length; k++)
		{
			// The body is raised by Gap so the cloth floats 0.035 above it rather than cutting
			// into it.
			h[k] = Mathf.Max(groundH[k], bodyH[k] + Gap);
		}
		into.Close(CloseCells, scratch);
		into.Slope(Flank);
		into.Dilate(4, scratch);
		into.Blur(BlurCells, BlurPasses, scratch);
		for (var k = 0; k < h.Length; k++)
		{
			// After blurring the surface may sink below the ground; it is pushed back to 0.004
			// above it.
			h[k] = Mathf.Max(h[k], groundH[k] + 0.004f);
		}
	}

	/// <summary>Lowers the surface past the tuck line on the cover's tuck side.</summary>
	public static void Tuck(Field f, in Cover c)
	{
		if (c.TuckSide == 0) return;
		for (var i = 0; i < f.Nx; i++)
		{
			var past = (f.X(i) - c.TuckX) * c.TuckSide;
			if (past <= 0f) continue;
			for (var j = 0; j < f.Nz; j++)
			{
				// The drop is three times the distance past the tuck line, so 0.1 past lowers the
				// surface by 0.3.
				f.H[j * f.Nx + i] -= past * 3f;
			}
		}
	}

	/// <summary>Lays the sheet flat over the surface from the cover's top to its foot and
	/// returns the stretch along its length.</summary>
	public static float Lay(Sheet sheet, Field f, in Cover c, Vector3[] into)
	{
		var length = sheet.MaxZ - sheet.MinZ;
		// The sheet is stretched to reach from top to foot but kept between 0.85 and 1.3 of its
		// own length.
		var stretch = Mathf.Clamp((c.FootZ - c.TopZ) / length, MinStretch, MaxStretch);
		var middle = (sheet.MinX + sheet.MaxX) * 0.5f;
		var centre = c.CentreX;
		var rows = new Dictionary<int, Row>();
		Row RowAt(int j)
		{
			j = Mathf.Clamp(j, 0, f.Nz - 1);
			if (!rows.TryGetValue(j, out var row))
			{
				rows[j] = row = new Row(f, j, centre);
			}
			return row;
		}
		for (var k = 0; k < sheet.Flat.Length; k++)
		{
			var flat = sheet.Flat[k];
			var z = c.TopZ + (flat.y - sheet.MinZ) * stretch;
			// Across-sheet distance is kept as arc length over the surface from the cover's
			// centre, widened by 1.2, so the cloth wraps rather than being projected straight
			// down.
			var along = (flat.x - middle) * Across;
			var rowAt = (z - f.Z0) / f.Cell - 0.5f;
			var j = Mathf.FloorToInt(rowAt);
			var t = Mathf.Clamp01(rowAt - j);
			var point = Vector2.Lerp(RowAt(j).At(along), RowAt(j + 1).At(along), t);
			// Outside the field's x range the hanging point's own height is used, since sampling
			// there would clamp to the edge.
			var y = point.x > f.X0 && point.x < f.X0 + f.Nx * f.Cell ? Mathf.Max(point.y, f.Sample(point.x, z)) : point.y;
			into[k] = new Vector3(point.x, y + c.Lift, z);
		}
		return stretch;
	}

	/// <summary>Rolls the sheet up from its foot: what lies within front of the foot stays
	/// laid, the rest is wound into a spiral resting on the surface.</summary>
	public static void Roll(Sheet sheet, Field f, in Cover c, float stretch, Vector3[] laid, float front, Vector3[] into)
	{
		var length = (sheet.MaxZ - sheet.MinZ) * stretch;
		// front is the length still laid flat, from 0 to the whole stretched sheet.
		front = Mathf.Clamp(front, 0f, length);
		var outer = SpiralAngle(length - front);
		// A spiral of Archimedes: the radius grows by RollLayer for each full turn.
		var radius = RollCore + RollLayer * outer / (2f * Mathf.PI);
		var axisZ = c.TopZ + length - front;
		for (var k = 0; k < sheet.Flat.Length; k++)
		{
			var fromFoot = (sheet.MaxZ - sheet.Flat[k].y) * stretch;
			if (fromFoot <= front)
			{
				into[k] = laid[k];
				continue;
			}
			var angle = SpiralAngle(length - fromFoot);
			var r = RollCore + RollLayer * angle / (2f * Mathf.PI);
			var turn = outer - angle;
			var x = laid[k].x;
			var floor = float.MinValue;
			// The roll rests on the highest of five samples across its width, so it sits on top of
			// any bump under it.
			for (var s = -2; s <= 2; s++)
			{
				floor = Mathf.Max(floor, f.Sample(x, axisZ + s * 0.5f * radius));
			}
			floor += c.Lift;
			into[k] = new Vector3(x, floor + radius - r * Mathf.Cos(turn), axisZ - r * Mathf.Sin(turn));
		}
	}

	/// <summary>The spiral angle at which the given length of sheet has been wound.</summary>
	static float SpiralAngle(float wound)
	{
		var perRadian = RollLayer / (2f * Mathf.PI);
		// Solves wound = core*a + perRadian*a²/2 for the angle a; zero wound gives zero angle.
		return (-RollCore + Mathf.Sqrt(RollCore * RollCore + 2f * perRadian * Mathf.Max(0f, wound))) / perRadian;
	}

	/// <summary>One row of the surface, measured as arc length outward from a centre both ways.</summary>
	sealed class Row
	{
		readonly float[] _upLength;
		readonly float[] _upHeight;
		readonly float[] _downLength;
		readonly float[] _downHeight;
		readonly float _centre;
		readonly float _cell;

		public Row(Field f, int j, float centre)
		{
			_centre = centre;
			_cell = f.Cell;
			var z = f.Z(j);
			Measure(f, z, 1, f.X0 + f.Nx * f.Cell, out _upLength, out _upHeight);
			Measure(f, z, -1, f.X0, out _downLength, out _downHeight);
		}

		void Measure(Field f, float z, int dir, float end, out float[] length, out float[] height)
		{
			// At least two samples, so the last length always has a point before it to interpolate
			// from.
			var count = Mathf.Max(2, Mathf.FloorToInt(Mathf.Abs(end - _centre) / _cell));
			length = new float[count];
			height = new float[count];
			for (var k = 0; k < count; k++)
			{
				height[k] = f.Sample(_centre + dir * k * _cell, z);
				length[k] = k == 0 ? 0f : length[k - 1] + Mathf.Sqrt(_cell * _cell + (height[k] - height[k - 1]) * (height[k] - height[k - 1]));
			}
		}

		/// <summary>The x and height reached after the given signed arc length; past the
		/// row's end the sheet hangs down toward the floor.</summary>
		public Vector2 At(float along)
		{
			var dir = along >= 0f ? 1 : -1;
			var lengths = dir > 0 ? _upLength : _downLength;
			var heights = dir > 0 ? _upHeight : _downHeight;
			var distance = Mathf.Abs(along);
			var n = lengths.Length;
			if (distance >= lengths[n - 1])
			{
				var past = distance - lengths[n - 1];
				// Past the end of the row the sheet falls straight down, but never below Floor,
				// and only the rest runs on outward.
				var drop = Mathf.Min(past, Mathf.Max(0f, heights[n - 1] - Floor));
				return new Vector2(_centre + dir * ((n - 1) * _cell + past - drop), heights[n - 1] - drop);
			}
			var lo = 0;
			var hi = n - 1;
			while (hi - lo > 1)
			{
				var mid = (lo + hi) / 2;
				if (lengths[mid] <= distance) lo = mid;
				else hi = mid;
			}
			var t = (distance - lengths[lo]) / Mathf.Max(1e-6f, lengths[hi] - lengths[lo]);
			return new Vector2(_centre + dir * (lo + t) * _cell, Mathf.Lerp(heights[lo], heights[hi], t));
		}
	}
}
