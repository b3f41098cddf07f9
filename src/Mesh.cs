/*
 * Splits a bed mesh into connected pieces and picks out the two fur blankets, one on each side of
 * x = 0. Split welds vertices that share a position to 0.1 mm and joins each triangle's corners in
 * a union-find. It then groups triangles by island and gives each group a bounding box. Read keeps
 * the result only when exactly one fur-shaped piece lies on each side. The caller can then drop
 * either fur with TrianglesWithout or pass the low non-fur pieces to a Field with Ground.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DoubleBed;

internal sealed class Part
{
  /// <summary>
  /// Triangle numbers, not index-array offsets: triangle t uses entries 3t to 3t+2.
  /// </summary>
  public readonly List<int> Triangles = [];
  /// <summary>
  /// Min and Max start inverted so the first vertex added sets both.
  /// </summary>
  public Vector3 Min = new(float.MaxValue, float.MaxValue, float.MaxValue);
  public Vector3 Max = new(float.MinValue, float.MinValue, float.MinValue);
  public Vector3 Size => Max - Min;
  public Vector3 Centre => (Min + Max) * 0.5f;
}

internal sealed class BedParts
{
  public  readonly List<Part> Parts;
  public readonly int Fur1;
  public readonly int Fur2;

  public static BedParts Read(Vector3[] vertices, int[] triangles, out string why)
  {
    List<Part> parts = Split(vertices, triangles);
    int fur1 = -1, fur2 = -1, found1 = 0, found2 = 0;
    for (int p = 0; p < parts.Count; p++)
    {
      if (!IsFur(parts[p]))
      {
        continue;
      }
      // Negative centre x is side 1 and anything else is side 2. fur1 and fur2 keep the last
      // match, which is only used when each count is exactly one.
      if (parts[p].Centre.x < 0)
      {
        fur1 = p; found1++;
      }
      else
      {
        fur2 = p; found2++;
      }
    }
    if (found1 != 1 || found2 != 1)
    {
      why = $"{parts.Count} pieces, {found1} fur(s) on side 1 and {found2} on side 2 (one each expected)";
      return null;
    }
    why = null;
    return new(parts, fur1, fur2);
  }

  private static bool IsFur(Part p)
  {
    Vector3 s = p.Size;
    float x = Mathf.Abs(p.Centre.x);
    // A fur starts below 0.15 and tops out between 0.35 and 0.75. Its centre sits 0.5 to 1 from
    // the centre line, and it is 0.6 to 1.3 wide and over 0.8 deep, all in mesh units.
    return p.Min.y < 0.15f && p.Max.y > 0.35f && p.Max.y < 0.75f && x > 0.5f && x < 1f && s.x > 0.6f && s.x < 1.3f && s.z > 0.8f;
  }

  private BedParts(List<Part> parts, int fur1, int fur2)
  {
    Parts = parts;
    Fur1 = fur1;
    Fur2 = fur2;
  }

  /// <summary>
  /// Both furs and any piece reaching 0.6 or higher are excluded.
  /// </summary>
  public bool IsGround(int part) => part != Fur1 && part != Fur2 && Parts[part].Max.y < 0.6f;

  public int[] TrianglesWithout(int[] triangles, bool fur1, bool fur2)
  {
    HashSet<int> drop = [];
    if (fur1) drop.UnionWith(Parts[Fur1].Triangles);
    if (fur2) drop.UnionWith(Parts[Fur2].Triangles);

    List<int> keep = new(triangles.Length);
    for (int t = 0; t < triangles.Length / 3; t++)
    {
      if (!drop.Contains(t))
      {
        keep.Add(triangles[t * 3]); keep.Add(triangles[t * 3 + 1]); keep.Add(triangles[t * 3 + 2]);
      }
    }
    return keep.ToArray();
  }

  public void Ground(Vector3[] vertices, int[] triangles, Field into)
  {
    for (int part = 0; part < Parts.Count; part++)
    {
      if (!IsGround(part))
      {
        continue;
      }
      foreach (int t in Parts[part].Triangles)
      {
        into.Triangle(vertices[triangles[t * 3]], vertices[triangles[t * 3 + 1]], vertices[triangles[t * 3 + 2]]);
      }
    }
  }

  static List<Part> Split(Vector3[] v, int[] tris)
  {
    int[] parent = new int[v.Length];
    for (int i = 0; i < parent.Length; i++)
    {
      parent[i] = i;
    }
    int Find(int a)
    {
      while (parent[a] != a)
      {
        // Path halving: each step points a at its grandparent, shortening later lookups.
        a = parent[a] = parent[parent[a]];
      }
      return a;
    }
    void Join(int a, int b)
    {
      parent[Find(a)] = Find(b);
    }

    Dictionary<(int, int, int), int> weld = [];
    for (int i = 0; i < v.Length; i++)
    {
      (int, int, int) key = (Mathf.RoundToInt(v[i].x * 10000), Mathf.RoundToInt(v[i].y * 10000), Mathf.RoundToInt(v[i].z * 10000));
      if (weld.TryGetValue(key, out int prev))
      {
        Join(i, prev);
      }
      else
      {
        weld[key] = i;
      }
    }
    for (int t = 0; t + 2 < tris.Length; t += 3)
    {
      Join(tris[t], tris[t + 1]);
      Join(tris[t + 1], tris[t + 2]);
    }

    Dictionary<int, Part> byIsland = [];
    List<Part> parts = [];
    for (int t = 0; t < tris.Length / 3; t++)
    {
      // All three corners were joined above, so the first vertex names the triangle's island.
      int island = Find(tris[t * 3]);
      if (!byIsland.TryGetValue(island, out Part p))
      {
        byIsland[island] = p = new();
        parts.Add(p);
      }
      p.Triangles.Add(t);
      for (int k = 0; k < 3; k++)
      {
        Vector3 pos = v[tris[t * 3 + k]];
        p.Min = Vector3.Min(p.Min, pos);
        p.Max = Vector3.Max(p.Max, pos);
      }
    }
    return parts;
  }
}
