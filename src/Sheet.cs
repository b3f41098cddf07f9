/*
 * Builds a flat 2D layout of one fur piece from its UVs, matched to where the fur lies in the
 * model's x-z plane. From copies the fur's triangles into a compact vertex list, estimates metres
 * per UV unit on each axis, optionally subdivides, then calls Flatten. Flatten scales the UVs and
 * fits a rotation and shift onto the upper vertices' x and z, once with and once without a mirror,
 * and keeps the better fit. It records the bounds and rewinds all triangles if most face downward
 * in the flat layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace DoubleBed;

internal sealed class Sheet
{
  public Vector3[] Rest;   // model space
  public Vector2[] Uv;
  public Vector2[] Flat;   // (x, z) after fit
  public int[] Triangles;
  public float MinX, MaxX, MinZ, MaxZ;
  public float FitError;   // residual distance after matching, m
  public int FacingDown;

  public static Sheet From(Vector3[] vertices, Vector2[] uvs, int[] triangles, Part fur, int finer)
  {
    // Maps a full-mesh vertex index to its sheet index, so vertices shared between fur triangles
    // are copied once.
    Dictionary<int, int> map = [];
    List<Vector3> pos = [];
    List<Vector2> uv = [];
    List<int> tri = [];
    foreach (int t in fur.Triangles)
    {
      for (int k = 0; k < 3; k++)
      {
        int v = triangles[t * 3 + k];
        if (!map.TryGetValue(v, out int m)) { map[v] = m = pos.Count; pos.Add(vertices[v]); uv.Add(uvs[v]); }
        tri.Add(m);
      }
    }

    // Taken from the original triangles, before subdivision adds midpoints.
    Vector2 scale = UvScale(pos, uv, tri);
    for (int i = 0; i < finer; i++)
    {
      Subdivide(pos, uv, tri);
    }

    Sheet sheet = new() { Rest = pos.ToArray(), Uv = uv.ToArray(), Triangles = tri.ToArray() };
    sheet.Flatten(scale);
    return sheet;
  }

  static Vector2 UvScale(List<Vector3> pos, List<Vector2> uv, List<int> tri)
  {
    // Each edge gives len² ≈ X²·du² + Z²·dv². These sums form the least-squares normal equations
    // in X² and Z², which are solved below by Cramer's rule.
    double Saa = 0, Sab = 0, Sbb = 0, Ae = 0, Af = 0, G = 0, Abl = 0;
    for (int t = 0; t < tri.Count; t += 3)
    {
      for (int i = 0; i < 3; i++)
      {
        int a = tri[t + i], b = tri[t + (i + 1) % 3];
        double s1 = uv[b].x - uv[a].x, s3 = uv[b].y - uv[a].y;
        double e = (pos[b] - pos[a]).sqrMagnitude;
        double p = s1 * s1, q = s3 * s3;
        Saa += p * p; Sab += p * q; Sbb += q * q;
        Ae += e * p; Af += e * q;
        G += Math.Sqrt(p + q) * Math.Sqrt(e);
        Abl += p + q;
      }
    }
    double det = Saa * Sbb - Sab * Sab;
    if (Math.Abs(det) > 1e-18)
    {
      double x2 = (Ae * Sbb - Sab * Af) / det;
      double z2 = (Saa * Af - Sab * Ae) / det;
      if (x2 > 0 && z2 > 0)
      {
        return new((float)Math.Sqrt(x2), (float)Math.Sqrt(z2));
      }
    }
    // If the system is singular or gives a non-positive square, one scale serves both axes. It is
    // the least-squares fit of edge length to UV edge length, Σ|uv|·|e| / Σ|uv|².
    float s = Abl > 0 ? (float)(G / Abl) : 1;
    return new(s, s);
  }

  static void Subdivide(List<Vector3> pos, List<Vector2> uv, List<int> tri)
  {
    Dictionary<(int, int), int> mid = [];
    int Mid(int a, int b)
    {
      (int, int) key = a < b ? (a, b) : (b, a);
      if (mid.TryGetValue(key, out int m))
      {
        return m;
      }
      mid[key] = m = pos.Count;
      pos.Add((pos[a] + pos[b]) * 0.5f);
      uv.Add((uv[a] + uv[b]) * 0.5f);
      return m;
    }
    List<int> next = new(tri.Count * 4);
    for (int t = 0; t < tri.Count; t += 3)
    {
      int a = tri[t], b = tri[t + 1], c = tri[t + 2];
      int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
      // Each triangle becomes four with the same winding, so two passes turn 100 triangles into
      // 1600.
      next.AddRange([a, ab, ca, ab, b, bc, ca, bc, c, ab, bc, ca]);
    }
    tri.Clear();
    tri.AddRange(next);
  }

  private void Flatten(Vector2 scale)
  {
    int n = Rest.Length;
    Vector2[] traced = new Vector2[n];
    for (int i = 0; i < n; i++)
    {
      traced[i] = new(Uv[i].x * scale.x, Uv[i].y * scale.y);
    }

    // Fit to the upper surface; with fewer than three such vertices, use them all.
    List<int> use = [];
    for (int i = 0; i < n; i++)
    {
      if (Rest[i].y > 0.35f)
      {
        use.Add(i);
      }
    }
    if (use.Count < 3)
    {
      use.Clear();
      for (int i = 0; i < n; i++)
      {
        use.Add(i);
      }
    }

    Fit(traced, use, false, out float a1, out Vector2 t1, out float r1);
    Fit(traced, use, true, out float a2, out Vector2 t2, out float r2);
    // The lower RMS residual wins, and a tie keeps the unmirrored fit.
    bool mirror = r2 < r1;
    float angle = mirror ? a2 : a1;
    Vector2 move = mirror ? t2 : t1;
    FitError = mirror ? r2 : r1;

    Flat = new Vector2[n];
    MinX = MinZ = float.MaxValue;
    MaxX = MaxZ = float.MinValue;
    for (int i = 0; i < n; i++)
    {
      // Mirror, then rotate, then shift, in the same order Fit used.
      Vector2 p = Turn(Mirror(traced[i], mirror), angle) + move;
      Flat[i] = p;
      MinX = Mathf.Min(MinX, p.x); MaxX = Mathf.Max(MaxX, p.x);
      MinZ = Mathf.Min(MinZ, p.y); MaxZ = Mathf.Max(MaxZ, p.y);
    }

    int flipped = 0;
    for (int t = 0; t < Triangles.Length; t += 3)
    {
      if (FlatUp(t) < 0)
      {
        flipped++;
      }
    }
    // Rewinds every triangle when more than half are negative. With 60 of 100 negative, the swap
    // leaves 40 negative, which FacingDown then counts. Exactly half triggers no swap.
    if (flipped * 2 > Triangles.Length / 3)
    {
      for (int t = 0; t < Triangles.Length; t += 3)
      {
        (Triangles[t + 1], Triangles[t + 2]) = (Triangles[t + 2], Triangles[t + 1]);
      }
    }
    FacingDown = 0;
    for (int t = 0; t < Triangles.Length; t += 3)
    {
      if (FlatUp(t) < 0)
      {
        FacingDown++;
      }
    }
  }

  /// <summary>
  /// Twice the signed area of triangle t in the flat plane, taken from the y part of the cross
  /// product of two edges lifted into x-z.
  /// </summary>
  private float FlatUp(int t)
  {
    Vector2 a = Flat[Triangles[t]], b = Flat[Triangles[t + 1]], c = Flat[Triangles[t + 2]];
    return Vector3.Cross(new(b.x - a.x, 0, b.y - a.y), new(c.x - a.x, 0, c.y - a.y)).y;
  }

  private static Vector2 Mirror(Vector2 p, bool mirror) => mirror ? new(-p.x, p.y) : p;

  /// <summary>
  /// Rotates counterclockwise by angle radians in the usual x-y sense.
  /// </summary>
  private static Vector2 Turn(Vector2 p, float angle)
  {
    float c = Mathf.Cos(angle), s = Mathf.Sin(angle);
    return new(c * p.x - s * p.y, s * p.x + c * p.y);
  }

  /// <summary>
  /// A 2D Procrustes match. With both point sets centred on their means, atan2 of the summed cross
  /// and dot products is the rotation that best turns the traced points onto the model's x-z
  /// points. move then carries the rotated traced centroid onto the model centroid, and error is
  /// the RMS distance left over the used vertices.
  /// </summary>
  private void Fit(Vector2[] flat, List<int> use, bool mirror, out float angle, out Vector2 move, out float error)
  {
    Vector2 fc = Vector2.zero, wc = Vector2.zero;
    foreach (int i in use)
    {
      fc += Mirror(flat[i], mirror); wc += new Vector2(Rest[i].x, Rest[i].z);
    }
    fc /= use.Count; wc /= use.Count;

    double cross = 0, dot = 0;
    foreach (int i in use)
    {
      Vector2 a = Mirror(flat[i], mirror) - fc;
      Vector2 b = new Vector2(Rest[i].x, Rest[i].z) - wc;
      cross += a.x * b.y - a.y * b.x;
      dot += a.x * b.x + a.y * b.y;
    }
    angle = (float)Math.Atan2(cross, dot);
    move = wc - Turn(fc, angle);

    double ss = 0;
    foreach (int i in use)
    {
      ss += (Turn(Mirror(flat[i], mirror), angle) + move - new Vector2(Rest[i].x, Rest[i].z)).sqrMagnitude;
    }
    error = (float)Math.Sqrt(ss / use.Count);
  }
}
