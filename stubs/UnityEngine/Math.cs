// Stand-in for the Unity engine's math types: vectors, quaternions, matrices (column-major, as in
// the engine), Mathf and Bounds, with the members the plugin and the host stand-ins call.
using System;

namespace UnityEngine;

public struct Vector2
{
	public float x, y;
	public Vector2(float x, float y) { this.x = x; this.y = y; }
	public static Vector2 zero => new(0, 0);
	public float sqrMagnitude => x * x + y * y;
	public float magnitude => MathF.Sqrt(sqrMagnitude);
	public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
	public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
	public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
	public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
	public static Vector2 Lerp(Vector2 a, Vector2 b, float t) => a + (b - a) * Mathf.Clamp01(t);
	public override string ToString() => $"({x:F2}, {y:F2})";
}

public struct Vector3
{
	public float x, y, z;
	public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
	public static Vector3 zero => new(0, 0, 0);
	public static Vector3 one => new(1, 1, 1);
	public static Vector3 up => new(0, 1, 0);
	public static Vector3 right => new(1, 0, 0);
	public static Vector3 forward => new(0, 0, 1);
	public float sqrMagnitude => x * x + y * y + z * z;
	public float magnitude => MathF.Sqrt(sqrMagnitude);
	public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
	public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
	public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
	public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
	public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
	public static Vector3 operator *(float d, Vector3 a) => a * d;
	public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
	public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
	public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
	public override bool Equals(object o) => o is Vector3 v && this == v;
	public override int GetHashCode() => HashCode.Combine(x, y, z);
	public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
	public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
	public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
	public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
	public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
	public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
	public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));
	public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) => a + (b - a) * t;
	public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public struct Quaternion
{
	public float x, y, z, w;
	public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
	public static Quaternion identity => new(0, 0, 0, 1);

	public static Quaternion AngleAxis(float degrees, Vector3 axis)
	{
		Vector3 n = axis.normalized * MathF.Sin(degrees * Mathf.Deg2Rad * 0.5f);
		return new(n.x, n.y, n.z, MathF.Cos(degrees * Mathf.Deg2Rad * 0.5f));
	}

	/// <summary>Turns about z, then x, then y, as the engine applies Euler angles.</summary>
	public static Quaternion Euler(float x, float y, float z) =>
		AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

	public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

	public static float Angle(Quaternion a, Quaternion b)
	{
		float dot = MathF.Min(MathF.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w), 1f);
		return dot > 0.999999f ? 0f : MathF.Acos(dot) * 2f * Mathf.Rad2Deg;
	}

	public static Quaternion operator *(Quaternion a, Quaternion b) => new(
		a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
		a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
		a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
		a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

	public static Vector3 operator *(Quaternion q, Vector3 v)
	{
		Vector3 u = new(q.x, q.y, q.z);
		Vector3 t = Vector3.Cross(u, v) * 2f;
		return v + t * q.w + Vector3.Cross(u, t);
	}
}

public struct Matrix4x4
{
	// Stored column after column, so index i is row i % 4 of column i / 4, as in the engine.
	readonly float[] m;

	Matrix4x4(float[] values) { m = values; }

	/// <summary>
	/// A default matrix reads 0 at every index, as in the engine. Here an index outside 0 to 15
	/// also gives 0 on a default matrix, where the engine throws IndexOutOfRangeException.
	/// </summary>
	public float this[int index] => m == null ? 0f : m[index];

	public float this[int row, int column] => this[row + column * 4];

	public static Matrix4x4 identity => new(new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

	public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale)
	{
		Vector3 r = rotation * new Vector3(scale.x, 0, 0), u = rotation * new Vector3(0, scale.y, 0), f = rotation * new Vector3(0, 0, scale.z);
		return new(new[] { r.x, r.y, r.z, 0, u.x, u.y, u.z, 0, f.x, f.y, f.z, 0, position.x, position.y, position.z, 1 });
	}

	public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
	{
		var r = new float[16];
		for (int row = 0; row < 4; row++)
			for (int col = 0; col < 4; col++)
			{
				float sum = 0;
				for (int k = 0; k < 4; k++) sum += a[row, k] * b[k, col];
				r[row + col * 4] = sum;
			}
		return new(r);
	}

	public Vector3 MultiplyPoint3x4(Vector3 p) => new(
		this[0] * p.x + this[4] * p.y + this[8] * p.z + this[12],
		this[1] * p.x + this[5] * p.y + this[9] * p.z + this[13],
		this[2] * p.x + this[6] * p.y + this[10] * p.z + this[14]);

	/// <summary>Gauss-Jordan elimination with partial pivoting.</summary>
	public Matrix4x4 inverse
	{
		get
		{
			var a = new double[4, 8];
			for (int r = 0; r < 4; r++)
			{
				for (int c = 0; c < 4; c++) a[r, c] = this[r, c];
				a[r, 4 + r] = 1;
			}
			for (int c = 0; c < 4; c++)
			{
				int pivot = c;
				for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[pivot, c])) pivot = r;
				for (int k = 0; k < 8; k++) (a[c, k], a[pivot, k]) = (a[pivot, k], a[c, k]);
				double d = a[c, c];
				if (Math.Abs(d) < 1e-12) return new(new float[16]);
				for (int k = 0; k < 8; k++) a[c, k] /= d;
				for (int r = 0; r < 4; r++)
				{
					if (r == c) continue;
					double f = a[r, c];
					for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k];
				}
			}
			var result = new float[16];
			for (int r = 0; r < 4; r++)
				for (int c = 0; c < 4; c++) result[r + c * 4] = (float)a[r, 4 + c];
			return new(result);
		}
	}
}

public static class Mathf
{
	public const float PI = MathF.PI;
	public const float Deg2Rad = PI / 180f;
	public const float Rad2Deg = 180f / PI;
	public static float Abs(float v) => MathF.Abs(v);
	public static float Min(float a, float b) => a < b ? a : b;
	public static float Max(float a, float b) => a > b ? a : b;
	public static int Min(int a, int b) => a < b ? a : b;
	public static int Max(int a, int b) => a > b ? a : b;
	public static float Sqrt(float v) => MathF.Sqrt(v);
	public static float Sin(float v) => MathF.Sin(v);
	public static float Cos(float v) => MathF.Cos(v);
	public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
	public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
	public static float Clamp01(float v) => Clamp(v, 0f, 1f);
	public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
	public static float SmoothStep(float from, float to, float t)
	{
		t = Clamp01(t);
		t = t * t * (3f - 2f * t);
		return from + (to - from) * t;
	}
	public static int FloorToInt(float v) => (int)MathF.Floor(v);
	public static int CeilToInt(float v) => (int)MathF.Ceiling(v);
	public static int RoundToInt(float v) => (int)MathF.Round(v, MidpointRounding.ToEven);
}

public struct Bounds
{
	public Vector3 center;
	public Vector3 extents;
	public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
}
