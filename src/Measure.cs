using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace DoubleBed
{
    // The player's own shape, measured from the meshes the player is wearing, instead of guessed at.
    //
    // In order of preference:
    //
    //   1. Readable meshes: a skinned one is baked in its current pose, a plain one is read as it is.
    //   2. Skinned vertices read back from the graphics card, for skinned meshes that cannot be read.
    //   3. The skeleton, one capsule per bone, where a skinned mesh could not be measured.
    //   4. The bounding box of a plain mesh that cannot be read.
    //
    // Points from a skinned mesh are only taken when they lie near the player's own bones.
    internal sealed class Measure
    {
        // The one mesh skinned meshes are baked into.
        private static Mesh s_baked;

        // Renderers whose vertex buffer target was widened for a readback, with the target they had and
        // how many readbacks hold it open.
        private static readonly Dictionary<SkinnedMeshRenderer, (GraphicsBuffer.Target kept, int opened)> s_opened
            = new Dictionary<SkinnedMeshRenderer, (GraphicsBuffer.Target, int)>();

        private readonly Field m_body;
        private readonly Transform m_bed;
        private readonly Dictionary<string, Transform> m_bones = new Dictionary<string, Transform>();
        private readonly List<SkinnedMeshRenderer> m_waiting = new List<SkinnedMeshRenderer>();
        private readonly StringBuilder m_report = new StringBuilder();

        // How far above the lying spot a measured point may reach.
        private const float Highest = 0.6f;

        // Added to every bone's radius when the skeleton stands in.
        private const float ArmorRoom = 0.04f;

        // For a readback that is not coming.
        private const float Wait = 1f;
        private int m_pending;
        private float m_deadline;
        private bool m_closed;
        private bool m_skeletonDone;

        public float TopZ;
        /// <summary>
        /// Until a neck is found no point is left out for lying too low along the bed.
        /// </summary>
        private float m_neckZ = float.MinValue;

        // How close the points have to be to the player's own bones to be the player's own shape.
        private const float NearBones = 0.35f;

        // The size range a set of points must span to be taken for a body.
        private const float SmallestPiece = 0.1f;
        private const float LargestPiece = 3f;
        /// <summary>
        /// Set from the lying mark in Start; until then nothing is left out for height.
        /// </summary>
        private float m_topY = float.MaxValue;
        private List<(Vector3, Vector3)> m_boneSegments;

        public string Report { get { return m_report.ToString(); } }

        private Measure(Field body, Transform bed) { m_body = body; m_bed = bed; }

        // A bone by name, the first transform under the player's visual that has it.
        public static Transform Bone(Player player, string name)
        {
            if (player == null || player.m_visual == null) return null;
            foreach (Transform t in player.m_visual.GetComponentsInChildren<Transform>())
                if (t.name == name) return t;
            return null;
        }

        // spot is the lying mark at the head of the bed, in bed-local space.
        public static Measure Start(Player player, Transform bed, Field body, Vector3 spot)
        {
            float headLocalZ = spot.z;
            // Without arm bones, the top of the body sits 0.48 below the lying mark.
            var m = new Measure(body, bed) { TopZ = headLocalZ - 0.48f, m_topY = spot.y + Highest };
            // The field starts empty everywhere, so only what is measured below raises it.
            body.Fill(float.MinValue);
            if (player == null || player.m_visual == null)
            {
                m.m_report.Append("nobody: flat on the bed");
                m.m_closed = true;
                return m;
            }
            foreach (Transform bone in player.m_visual.GetComponentsInChildren<Transform>())
                if (!m.m_bones.ContainsKey(bone.name)) m.m_bones[bone.name] = bone;
            if (m.m_bones.TryGetValue("Neck", out Transform _neck))
                m.m_neckZ = m.InBed(_neck.position).z;
            // Between the shoulders, kept within reach of the head of the bed.
            if (m.m_bones.TryGetValue("LeftArm", out Transform l) && m.m_bones.TryGetValue("RightArm", out Transform r))
                m.TopZ = Mathf.Clamp((m.InBed(l.position).z + m.InBed(r.position).z) * 0.5f + 0.1f,
                    headLocalZ - 0.85f, headLocalZ - 0.2f);
            var visual = player.m_visEquipment;
            var hair = new List<Transform>();
            if (visual != null)
                foreach (GameObject part in new[] { visual.m_hairItemInstance, visual.m_beardItemInstance,
                    visual.m_helmetItemInstance })
                    if (part != null) hair.Add(part.transform);
            // Every renderer the player draws, so body and gear are all covered.
            foreach (Renderer renderer in player.m_visual.GetComponentsInChildren<Renderer>())
            {
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                // Hair, beard and helmet are left out.
                if (hair.Exists(h => renderer.transform.IsChildOf(h))) continue;
                if (renderer is SkinnedMeshRenderer skinned) m.Skinned(skinned);
                else if (renderer is MeshRenderer plain) m.Plain(plain);
            }
            m.m_deadline = Time.time + Wait;
            // Nothing sent to the graphics card, so the measurement is already finished.
            if (m.m_pending == 0) m.m_closed = true;
            return m;
        }

        private Transform BoneOrNull(string name) => m_bones.TryGetValue(name, out Transform t) ? t : null;
        private Vector3 InBed(Vector3 world) { return m_bed.InverseTransformPoint(world); }

        // Nothing that is measured may reach below the neck's line or above the highest point.
        private bool LeftOut(Vector3 p) { return p.z < m_neckZ || p.y > m_topY; }

        private void Skinned(SkinnedMeshRenderer skinned)
        {
            Mesh mesh = skinned.sharedMesh;
            if (mesh == null) return;
            if (mesh.isReadable)
            {
                if (s_baked == null)
                    s_baked = new Mesh { name = "DoubleBed_blanket_measure" };
                // One shared mesh is reused for every bake; the points are copied out before the
                // next renderer overwrites it.
                skinned.BakeMesh(s_baked, true);
                s_baked.GetVertices(s_points);
                Points(skinned, s_points, "skinned here");
                return;
            }
            // A skinned mesh that is not drawn has no fresh vertex buffer to read back.
            if (!skinned.isVisible)
            {
                Skeleton(skinned.name, "not drawn now (hidden, or out of view)");
                return;
            }
            if (SystemInfo.supportsAsyncGPUReadback)
            {
                Open(skinned);
                m_waiting.Add(skinned);
                m_pending++;
                return;
            }
            Skeleton(skinned.name, "cannot be read");
        }

        // A mesh that is not skinned: its vertices where it can be read, its box where it cannot.
        private void Plain(MeshRenderer plain)
        {
            Mesh mesh = plain.TryGetComponent(out MeshFilter filter) ? filter.sharedMesh : null;
            if (mesh == null) return;
            if (mesh.isReadable)
            {
                mesh.GetVertices(s_points);
                Splat(plain.localToWorldMatrix, s_points, plain.name, "read");
                return;
            }
            Bounds bounds = plain.bounds;
            Vector3 lo = Vector3.one * float.MaxValue, hi = Vector3.one * float.MinValue;
            // The eight corners of the world box, each taken into bed space, so the box stays
            // whole when the bed is turned.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = InBed(bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                lo = Vector3.Min(lo, corner); hi = Vector3.Max(hi, corner);
            }
            // The box is kept or left out as a whole, by its centre, and then cut at the highest
            // point.
            if (LeftOut((lo + hi) * 0.5f)) return;
            hi.y = Mathf.Min(hi.y, m_topY);
            m_body.Box(lo, hi);
            m_report.AppendLine(plain.name + ": its box (cannot be read)");
        }

        /// <summary>
        /// Shared by every measurement; filled and used within one call before the next fills it.
        /// </summary>
        private static readonly List<Vector3> s_points = new List<Vector3>();

        private void Points(SkinnedMeshRenderer skinned, List<Vector3> points, string how)
        {
            // The points may be given in any of these spaces; the one that puts them closest to the
            // player's bones is taken.
            Transform parent = skinned.transform;
            Transform root = skinned.rootBone != null ? skinned.rootBone : parent;
            var transforms = new[] { parent.localToWorldMatrix, Matrix4x4.TRS(parent.position, parent.rotation, Vector3.one),
                root.localToWorldMatrix, Matrix4x4.TRS(root.position, root.rotation, Vector3.one), Matrix4x4.identity };

            var segments = BoneSegments();
            if (segments.Count == 0) { Skeleton(skinned.name, how + ", but there are no bones to check its points against"); return; }

            // Scored on a sample of at most about 300 points, by the median distance to the bones.
            int stride = Mathf.Max(1, points.Count / 300);
            var dists = new List<float>(points.Count / stride + 1);
            int best = -1;
            float bestScore = float.MaxValue;
            for (int t = 0; t < transforms.Length; t++)
            {
                dists.Clear();
                Vector3 lo = Vector3.one * float.MaxValue, hi = Vector3.one * float.MinValue;
                for (int i = 0; i < points.Count; i += stride)
                {
                    Vector3 world = transforms[t].MultiplyPoint3x4(points[i]);
                    lo = Vector3.Min(lo, world); hi = Vector3.Max(hi, world);
                    dists.Add(ToBones(world, segments));
                }
                // The sampled points' diagonal; a space that makes them smaller than 10 cm or
                // larger than 3 m across is not taken as a body.
                float largest = (hi - lo).magnitude;
                if (dists.Count == 0 || largest < SmallestPiece || largest > LargestPiece) continue;
                dists.Sort();
                // The median, so a few stray points far from the bones do not spoil a space that
                // fits the rest.
                float score = dists[dists.Count / 2];
                if (score < bestScore) { bestScore = score; best = t; }
            }
            // No space passed the size check, or even the best one sits more than 35 cm from the
            // bones on the median.
            if (best < 0 || bestScore > NearBones)
            { Skeleton(skinned.name, how + ", but its points are not on the body (" + (bestScore * 100f).ToString("F0") + " cm from the bones)"); return; }
            Splat(transforms[best], points, skinned.name, how + " (space " + best + ", " +
                (bestScore * 100f).ToString("F0") + " cm from the bones)");
        }

        // Bone name pairs, with the radius used when the skeleton stands in, in metres.
        private static readonly (string, string, float)[] s_skeleton = {
            ("Hips","Spine",0.14f), ("Spine","Spine1",0.13f), ("Spine1","Spine2",0.13f),
            ("Spine2","Neck",0.14f),
            ("LeftUpLeg","LeftLeg",0.08f), ("LeftLeg","LeftFoot",0.06f), ("LeftFoot","LeftToeBase",0.045f),
            ("RightUpLeg","RightLeg",0.08f), ("RightLeg","RightFoot",0.06f), ("RightFoot","RightToeBase",0.045f),
            // arm, forearm and hand
            ("LeftArm","LeftForeArm",0.055f),   ("LeftForeArm","LeftHand",0.045f),     ("LeftHand","LeftHandMiddle3_end",0.04f),
            ("RightArm","RightForeArm",0.055f), ("RightForeArm","RightHand",0.045f),    ("RightHand","RightHandMiddle3_end",0.04f),
        };

        private List<(Vector3, Vector3)> BoneSegments()
        {
            // The bones are read once per measurement and cached, so every mesh is checked against
            // the same pose.
            if (m_boneSegments != null) return m_boneSegments;
            m_boneSegments = new List<(Vector3, Vector3)>();
            foreach ((string from, string to, _) in s_skeleton)
            {
                Transform a = BoneOrNull(from), b = BoneOrNull(to);
                if (a != null && b != null) m_boneSegments.Add((a.position, b.position));
            }
            // The head counts for the check, though the skeleton does not draw it.
            Transform n = BoneOrNull("Neck"), h = BoneOrNull("Head");
            if (n != null && h != null) m_boneSegments.Add((n.position, h.position));
            return m_boneSegments;
        }

        private static float ToBones(Vector3 p, List<(Vector3 a, Vector3 b)> bones)
        {
            float best = float.MaxValue;
            foreach ((Vector3 a, Vector3 b) in bones)
            {
                Vector3 ab = b - a;
                // A bone of near zero length is treated as a point, to avoid dividing by zero.
                float t = ab.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
                best = Mathf.Min(best, (a + ab * t - p).sqrMagnitude);
            }
            return Mathf.Sqrt(best);
        }

        private void Splat(Matrix4x4 toWorld, List<Vector3> points, string name, string how)
        {
            Matrix4x4 m = m_bed.worldToLocalMatrix * toWorld;
            // Every point, not only the sample.
            int got = 0;
            foreach (Vector3 p in points)
            {
                Vector3 v = m.MultiplyPoint3x4(p);
                // A point the matrix turns into NaN is skipped rather than written into the field.
                if (float.IsNaN(v.x) || LeftOut(v)) continue;
                m_body.Point(v, 1);
                got++;
            }
            m_report.AppendLine(name + ": " + how + ", " + got + " of " + points.Count + " points");
        }

        // One capsule per bone pair, drawn once per measurement, wherever a mesh could not be measured.
        private void Skeleton(string name, string why)
        {
            m_report.AppendLine(name + ": " + why + ": the skeleton stands in");
            // Every mesh that falls back is still reported, but the capsules are drawn only once.
            if (m_skeletonDone) return;
            m_skeletonDone = true;
            foreach ((string from, string to, float radius) in s_skeleton)
            {
                Transform a = BoneOrNull(from), b = BoneOrNull(to);
                if (a == null || b == null) continue;
                Vector3 p = InBed(a.position), q = InBed(b.position);
                // A bone is kept or left out as a whole, by its midpoint.
                if (LeftOut((p + q) * 0.5f)) continue;
                m_body.Capsule(p, q, radius + ArmorRoom);
            }
        }

        // Reference-counted, so the renderer's own target is restored once, when the last readback
        // holding it open is done.
        private static void Open(SkinnedMeshRenderer skinned)
        {
            if (s_opened.TryGetValue(skinned, out var saved))
            {
                s_opened[skinned] = (saved.kept, saved.opened + 1);
                return;
            }
            s_opened[skinned] = (skinned.vertexBufferTarget, 1);
            // The buffer has to be readable raw and copyable before the graphics card will read it
            // back; the renderer's own target is kept to be restored.
            skinned.vertexBufferTarget |= GraphicsBuffer.Target.Raw | GraphicsBuffer.Target.CopySource;
        }

        private static void Close(SkinnedMeshRenderer skinned)
        {
            if (!s_opened.TryGetValue(skinned, out var saved)) return;
            if (saved.opened > 1)
            {
                s_opened[skinned] = (saved.kept, saved.opened - 1);
                return;
            }
            s_opened.Remove(skinned);
            // The entry is removed even for a destroyed renderer, so the table does not keep it.
            if (skinned != null) skinned.vertexBufferTarget = saved.kept;
        }

        // Gives every renderer back its own vertex buffer target and frees the baking mesh.
        public static void Uninstall()
        {
            // Restores every renderer still held open whatever its count, so nothing is left with
            // the widened target after unloading.
            foreach (var pair in s_opened)
                if (pair.Key != null) pair.Key.vertexBufferTarget = pair.Value.kept;
            s_opened.Clear();
            if (s_baked != null) UnityEngine.Object.DestroyImmediate(s_baked);
            s_baked = null;
        }

        // Polled until everything asked for has come back, or the deadline has passed; what is still
        // outstanding then is stood in for by the skeleton.
        public bool Poll()
        {
            if (m_closed) return true;
            for (int i = m_waiting.Count - 1; i >= 0; i--)
            {
                SkinnedMeshRenderer skinned = m_waiting[i];
                GraphicsBuffer buffer = skinned != null ? skinned.GetVertexBuffer() : null;
                // No buffer yet means the renderer has not been skinned with the widened target;
                // it stays waiting and is asked for again on the next poll.
                if (buffer == null) continue;
                m_waiting.RemoveAt(i);
                AsyncGPUReadback.Request(buffer, req => Arrived(skinned, buffer, req));
            }
            // Waiting ends only when nothing is pending or the deadline has passed; a renderer
            // that never handed over a buffer keeps the count up until then.
            if (m_pending > 0 && Time.time < m_deadline) return false;
            foreach (SkinnedMeshRenderer skinned in m_waiting)
            {
                Close(skinned);
                Skeleton(skinned != null ? skinned.name : "?", "its skinned vertices did not come");
            }
            m_waiting.Clear();
            if (m_pending > 0)
                Skeleton("(still on the way)", "the graphics card did not answer in time");
            m_closed = true;
            return true;
        }

        private void Arrived(SkinnedMeshRenderer skinned, GraphicsBuffer buffer, AsyncGPUReadbackRequest request)
        {
            // Always given back, even when the measurement is over.
            buffer.Dispose();
            Close(skinned);
            // A late answer after the deadline, or for a renderer that is gone, must not touch the
            // field or the pending count.
            if (m_closed || skinned == null) return;
            m_pending--;
            if (request.hasError) { Skeleton(skinned.name, "reading it back failed"); return; }
            if (!skinned.isVisible) { Skeleton(skinned.name, "not drawn any more while it was read back (hidden, or out of view)"); return; }
            Unity.Collections.NativeArray<float> floats = request.GetData<float>();
            int verts = skinned.sharedMesh != null ? skinned.sharedMesh.vertexCount : 0;
            // The readback gives whole vertices packed one after another; the first three floats
            // of each are taken as its position. Example: 3000 vertices and 36000 floats gives a
            // stride of 12, and vertex 5 starts at float 60.
            if (verts == 0 || floats.Length % verts != 0 || floats.Length / verts < 3)
            { Skeleton(skinned.name, "its vertex buffer is not laid out as expected (" + floats.Length + " floats, " + verts + " vertices)"); return; }
            int stride = floats.Length / verts;
            s_points.Clear();
            for (int v = 0; v < verts; v++)
                s_points.Add(new Vector3(floats[v * stride], floats[v * stride + 1], floats[v * stride + 2]));
            Points(skinned, s_points, "read back from the graphics card");
        }

        // Stops waiting for anything still outstanding and gives its buffers back.
        public void Cancel()
        {
            foreach (SkinnedMeshRenderer skinned in m_waiting) Close(skinned);
            m_waiting.Clear();
            m_closed = true;
        }
    }
}
