/*
 * Turns each piece_bed02 bed into two sleeping sides by adding a child object that carries a
 * second Bed component. Apply halves every aligned box collider that crosses the piece's local x =
 * 0. It moves the first spawn point toward negative x, puts the second toward positive x, and
 * keeps a middle marker at the old spot. Wake does this for one woken bed and Install for all beds
 * already in the scene. Both sides share the piece's ZNetView, so the second side keeps its owner
 * under its own ZDO keys and RPC name. Uninstall removes every side object and restores colliders
 * and spawn point from the prefab.
 */
using HarmonyLib;
using UnityEngine;
using BepInEx;
using static Bed;


namespace DoubleBed;

/// <summary>
/// Sits on the side object Apply creates; Piece is its parent, the bed piece itself.
/// </summary>
internal sealed class BedSide : MonoBehaviour
{
  public GameObject Piece => transform.parent.gameObject;
}

internal static class BedSides
{
  public    const string Prefab     = "piece_bed02";
  public    const string SideName   = "DoubleBed_side2";
  public    const string SideRpc    = "DoubleBed_SetOwner";
  public    const string MiddleName = "spawnpoint_both";
  /// <summary>
  /// Metres each spawn point is moved from the original point along the piece's right axis, so the
  /// two sides end up 1.1 m apart.
  /// </summary>
  public    const float  Offset     = 0.55f;

  public    const string UnclaimText = "Unclaim";
  public const string UnclaimedText = "Bed unclaimed";

  public static readonly int SideOwner     = "DoubleBed_owner".GetStableHashCode();
  public static readonly int SideOwnerName = "DoubleBed_ownerName".GetStableHashCode();

  /// <summary>
  /// The first side keeps the game's own owner keys and RPC; the second uses its own, so both
  /// owners can live on the one ZDO that NetViewOf shows they share.
  /// </summary>
  public static int OwnerKey(Bed bed) => IsSecond(bed) ? SideOwner : ZDOVars.s_owner;
  public static int OwnerNameKey(Bed bed) => IsSecond(bed) ? SideOwnerName : ZDOVars.s_ownerName;
  public static string RpcName(Bed bed) => IsSecond(bed) ? SideRpc : "SetOwner";

  public static ZNetView NetViewOf(Component bed) =>
    bed.TryGetComponent(out BedSide side) ? side.Piece.GetComponent<ZNetView>() : bed.GetComponent<ZNetView>();

  public static GameObject ColliderRoot(Component bed) =>
    bed.TryGetComponent(out BedSide side) ? side.Piece : bed.gameObject;

  public static bool IsSecond(Bed bed) => bed.TryGetComponent<BedSide>(out _);

  /// <summary>
  /// From the second side this is the parent piece's Bed; from a first side it is the side child's
  /// Bed, or null if the piece was never split.
  /// </summary>
  public static Bed OtherSide(Bed bed) => bed.TryGetComponent(out BedSide side) ? side.Piece.GetComponent<Bed>() : SecondSide(bed.gameObject);

  public static bool IsDragonBedSide(Bed bed) => IsSecond(bed) || SecondSide(bed.gameObject) != null;

  public static bool IsMyDragonSide(Bed bed) => Valid(bed) && bed.IsMine() && IsDragonBedSide(bed);

  public static Bed FirstSide(Bed bed) => IsSecond(bed) ? OtherSide(bed) : bed;

  public static bool BothMine(Bed bed)
  {
    Bed other = OtherSide(bed);
    // Both sides need a live ZDO and must report IsMine; a missing other side gives false.
    return other && Valid(bed) && Valid(other) && bed.IsMine() && other.IsMine();
  }

  private static bool Valid(Bed bed) => bed.m_nview && bed.m_nview.GetZDO() != null;

  /// <summary>
  /// When BothMine holds, the middle marker, which is the unmoved original point, is used instead
  /// of the side's own point.
  /// </summary>
  public static Transform AttachPoint(Bed bed)
  {
    if (!BothMine(bed))
    {
      return bed.m_spawnPoint;
    }
    Transform middle = FirstSide(bed).transform.Find($"{SideName}/{MiddleName}");
    return middle ? middle : bed.m_spawnPoint;
  }

  /// <summary>
  /// Same choice as AttachPoint but as a position; own comes back when the bed has no spawn point
  /// or the marker is missing.
  /// </summary>
  public static Vector3 SpawnPoint(Bed bed, Vector3 own)
  {
    if (!bed.m_spawnPoint || !BothMine(bed))
    {
      return own;
    }
    Transform middle = FirstSide(bed).transform.Find($"{SideName}/{MiddleName}");
    return middle ? middle.position : own;
  }

  public static Bed SecondSide(GameObject piece)
  {
    Transform side = piece.transform.Find(SideName);
    return side ? side.GetComponent<Bed>() : null;
  }

  public static void Wake(Bed bed)
  {
    // Second sides are skipped so Apply only runs on the piece's own Bed.
    if (IsSecond(bed) || Utils.GetPrefabName(bed.gameObject) != Prefab)
    {
      return;
    }
    Apply(bed);
  }

  public static void Install()
  {
    foreach (Bed bed in Object.FindObjectsByType<Bed>(FindObjectsSortMode.None))
    {
      if (bed && !IsSecond(bed) && Utils.GetPrefabName(bed.gameObject) == Prefab)
      {
        Apply(bed);
      }
    }
  }

  public static void Uninstall()
  {
    // Without a ZNetScene the side objects are still removed, but colliders and spawn point stay
    // as split.
    GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(Prefab) : null;
    foreach (BedSide side in Object.FindObjectsByType<BedSide>(FindObjectsInactive.Include, FindObjectsSortMode.None))
    {
      GameObject piece = side.Piece;
      ZNetView view = piece.GetComponent<ZNetView>();
      if (view && view.GetZDO() != null)
      {
        view.Unregister(SideRpc);
      }
      // DestroyImmediate removes the halves under the side object before Restore collects the
      // piece's colliders; a deferred Destroy would leave them in the list and shift the pairing
      // with the prefab.
      Object.DestroyImmediate(side.gameObject);
      if (prefab)
      {
        Restore(piece, prefab);
      }
    }
  }

  private static void Restore(GameObject piece, GameObject prefab)
  {
    // Colliders are paired by hierarchy order, and only up to the shorter of the two counts.
    BoxCollider[] have = piece.GetComponentsInChildren<BoxCollider>(true);
    BoxCollider[] want = prefab.GetComponentsInChildren<BoxCollider>(true);
    for (int i = 0; i < have.Length && i < want.Length; i++)
    {
      have[i].center = want[i].center;
      have[i].size = want[i].size;
    }
    Bed bed = piece.GetComponent<Bed>(), original = prefab.GetComponent<Bed>();
    if (bed && original && bed.m_spawnPoint && original.m_spawnPoint)
    {
      bed.m_spawnPoint.SetLocalPositionAndRotation(original.m_spawnPoint.localPosition, original.m_spawnPoint.localRotation);
    }
    ForgetColliders(piece);
  }

  private static void ForgetColliders(GameObject piece)
  {
    // Runs after colliders are added or resized.
    if (piece.TryGetComponent(out WearNTear wnt))
    {
      wnt.m_colliders = null;
    }
  }

  private static void Apply(Bed first)
  {
    GameObject piece = first.gameObject;
    // Apply does nothing on a piece that already has a side or has no spawn point to divide, so
    // calling it twice adds no second side.
    if (piece.transform.Find(SideName) || !first.m_spawnPoint)
    {
      return;
    }
    GameObject side = new(SideName) { layer = piece.layer, tag = piece.tag };
    // Kept inactive while components are added, so the new Bed's Awake waits until its fields are
    // set and the object is activated at the end.
    side.SetActive(false);
    side.transform.SetParent(piece.transform, false);

    foreach (BoxCollider box in piece.GetComponentsInChildren<BoxCollider>(true))
    {
      // Triggers and boxes under any rotated or scaled transform are left whole, because the split
      // below works along the piece's x axis.
      if (box.isTrigger || !Aligned(box.transform, piece.transform))
      {
        continue;
      }
      Vector3 centre = piece.transform.InverseTransformPoint(box.transform.TransformPoint(box.center));
      // For centre.x 0.2 and width 2, lo is -0.8 and hi 1.2. The new half gets centre 0.6 and
      // width 1.2, and the original box moves by -0.6 to centre -0.4 with width 0.8.
      float lo = centre.x - box.size.x * 0.5f, hi = centre.x + box.size.x * 0.5f;
      if (lo >= 0 || hi <= 0) continue;

      // A box on the piece root gets a fixed name; others copy their object's name.
      GameObject half = new(box.gameObject == piece ? "collider_side2" : box.gameObject.name)
        { layer = box.gameObject.layer, tag = box.gameObject.tag };
      half.transform.SetParent(side.transform, false);
      BoxCollider split = half.AddComponent<BoxCollider>();
      split.center = new Vector3(hi * 0.5f, centre.y, centre.z);
      split.size = new Vector3(hi, box.size.y, box.size.z);
      split.sharedMaterial = box.sharedMaterial;

      box.center += new Vector3(lo * 0.5f - centre.x, 0, 0);
      box.size = new Vector3(-lo, box.size.y, box.size.z);
    }

    Transform point = first.m_spawnPoint;
    // The original position becomes the middle marker, and the first spawn point moves Offset
    // toward negative x.
    Vector3 middle = point.position, nudge = piece.transform.right * Offset;
    Transform spawn = new GameObject("spawnpoint").transform;
    spawn.SetParent(side.transform, false);
    spawn.SetPositionAndRotation(middle + nudge, point.rotation);
    Transform between = new GameObject(MiddleName).transform;
    between.SetParent(side.transform, false);
    between.SetPositionAndRotation(middle, point.rotation);
    point.position = middle - nudge;

    Bed second = side.AddComponent<Bed>();
    second.m_spawnPoint = spawn;
    second.m_monsterCheckRadius = first.m_monsterCheckRadius;
    second.m_hoverOffset = first.m_hoverOffset;
    side.AddComponent<BedSide>();
    ForgetColliders(piece);
    side.SetActive(true);
  }

  /// <summary>
  /// True only if every transform from t up to, but not including, root has an identity local
  /// rotation within 0.1 degrees and unit scale. A chain that ends before reaching root gives
  /// false. Box space then differs from piece space only by a shift, so moving a box centre along x
  /// moves it along the piece's x.
  /// </summary>
  private static bool Aligned(Transform t, Transform root)
  {
    for (; t != root; t = t.parent)
    {
      if (!t || Quaternion.Angle(t.localRotation, Quaternion.identity) > 0.1f
        || (t.localScale - Vector3.one).sqrMagnitude > 1e-6f)
      {
        return false;
      }
    }
    return true;
  }
}
