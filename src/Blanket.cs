using System;
using UnityEngine;

namespace DoubleBed
{
    /// <summary>
    /// One side of the bed's fur, drawn as a two-layered mesh. While somebody sleeps on that side it is lifted off
    /// the bed, rolled out over their measured body and settled into its shape. It looks the body over again now and
    /// then, and moves to a new lying when the body has moved enough. When the sleeper leaves it rolls back.
    /// </summary>
    internal sealed class Blanket
    {
        private const float Gather = 0.25f;
        private const float GatherTime = 0.35f;
        private const float UnrollTime = 1.1f;
        private const float RollUpTime = 0.7f;
        private const float ReturnTime = 0.3f;
        private const float RollStart = 0.45f;
        private const float ReshapeTime = 1f;
        private const float LiftHeight = 0.2f;
        private const float Slow = 1f;

        /// <summary>How long it waits between looks at the body, how long it looks more often after the body first
        /// lies down, and the longest it waits for the body to settle.
        /// </summary>
        private const float Rescan = 6f;
        private const float RescanFirst = 2f;
        private const float RescanFirstFor = 8f;
        private const float SettleWait = 3f;

        /// <summary>The bottom layer lies under the top one by this much.
        /// </summary>
        private const float Underside = 0.004f;

        /// <summary>How different a new lying has to be to be moved to (on average, and at most anywhere).
        /// </summary>
        private const float ReshapeMean = 0.015f;
        private const float ReshapeFarthest = 0.1f;

        private readonly BedBlankets m_bed;
        private readonly int m_side;
        private readonly Sheet m_sheet;

        private readonly GameObject m_object;
        private readonly Mesh m_mesh;
        private readonly MeshRenderer m_renderer;
        private readonly Vector3[] m_from;
        private readonly Vector3[] m_to;
        private readonly Vector3[] m_now;
        private readonly Vector3[] m_laid;
        private readonly Vector3[] m_rolled;
        private readonly Vector3[] m_vertices;
        private readonly Vector3[] m_normals;

        private readonly Field m_body;

        private readonly Field m_shape;

        /// <summary>The shape and cover the current lying was made against, used while rolling out and back.
        /// </summary>
        private readonly Field m_rollShape;
        private readonly float[] m_scratch;

        private float m_progress;
        private int m_direction;
        private bool m_reshaping;
        private float m_t;
        private Cover m_rollCover;
        private float m_rollStretch;

        /// <summary>Whose body this piece is lying over, and how far the measuring has got.
        /// </summary>
        private bool m_wanted;
        private Player m_player;
        private Cover m_cover;
        private Vector3 m_middle;
        private Measure m_measure;
        private float m_since;
        private float m_lastHead = float.MaxValue;
        private float m_nextScan;
        private float m_nextSettle;
        private Vector3 m_lastBody;
        private int m_still;

        public string Report = "not measured yet";
        public string Reshaped = "";
        public float Stretch;
        public float TopZ;

        public Blanket(BedBlankets bed, int side, Sheet sheet)
        {
            m_bed = bed;
            m_side = side;
            m_sheet = sheet;
            int count = sheet.Rest.Length;
            m_from = new Vector3[count];
            m_to = new Vector3[count];
            m_laid = new Vector3[count];
            m_rolled = new Vector3[count];
            m_now = (Vector3[])sheet.Rest.Clone();
            // The vertex arrays hold the top layer first and the bottom layer after it, count
            // apiece, and the mesh keeps that order.
            m_vertices = new Vector3[count * 2];
            m_normals = new Vector3[count * 2];
            m_body = new Field(bed.Near.Ground);
            m_shape = new Field(bed.Near.Ground);
            m_rollShape = new Field(bed.Near.Ground);
            m_scratch = new float[m_shape.H.Length];

            Vector2[] uv = new Vector2[count * 2];
            Array.Copy(sheet.Uv, uv, count);
            Array.Copy(sheet.Uv, 0, uv, count, count);
            int[] triangles = sheet.Triangles;
            int[] all = new int[triangles.Length * 2];
            Array.Copy(triangles, all, triangles.Length);
            // The lower layer's triangles swap their second and third corners, so they wind the
            // other way and face down.
            for (int i = 0; i < triangles.Length; i += 3)
            {
                all[triangles.Length + i] = triangles[i] + count;
                all[triangles.Length + i + 1] = triangles[i + 2] + count;
                all[triangles.Length + i + 2] = triangles[i + 1] + count;
            }

            m_mesh = new Mesh() { name = "DoubleBed_blanket" + (side + 1) };
            m_mesh.MarkDynamic();
            Write(true, uv, all);

            m_object = new GameObject("DoubleBed_blanket" + (side + 1));
            m_object.SetActive(false);
            m_object.layer = bed.gameObject.layer;
            m_object.transform.SetParent(bed.transform, false);
            m_object.AddComponent<MeshFilter>().sharedMesh = m_mesh;
            m_renderer = m_object.AddComponent<MeshRenderer>();
        }

        /// <summary>Whether this piece is off the bed at all, and whether it has finished coming off.
        /// </summary>
        public bool Showing { get { return m_progress > 0f || m_direction > 0; } }
        private bool IsOut { get { return m_progress >= 1f && m_direction == 0; } }

        /// <summary>Where this piece is in coming off and in going back on.
        /// </summary>
        public string State
        {
            get
            {
                if (m_direction > 0)
                    return string.Format("coming out ({0:P0})", m_progress);
                if (m_direction < 0)
                    return string.Format("going back ({0:P0})", m_progress);
                if (!Showing)
                    return "in (the bed's fur)";
                return m_reshaping ? "reshaping" : "out";
            }
        }

        /// <summary>Which player this piece is over.
        /// </summary>
        public Player Sleeper { get { return m_player; } }

        public Field Shape { get { return m_shape; } }
        public Field Body { get { return m_body; } }
        public Vector3[] Now { get { return m_now; } }
        public Sheet Sheet { get { return m_sheet; } }

        /// <summary>Start or stop this piece being over somebody's body. <paramref name="middle"/> is the middle of
        /// their chest, in the bed's own terms.
        /// </summary>
        public void Want(bool wanted, Player player, Cover cover, Vector3 middle)
        {
            if (!wanted)
            {
                if (!m_wanted)
                    return;
                m_wanted = false;
                m_player = null;
                m_measure?.Cancel();
                m_measure = null;
                GoBack();
                return;
            }
            bool changed = !m_wanted || player != m_player;
            // This reads m_cover before it is replaced. On the first call it compares against the
            // default cover, which is harmless because changed is true then.
            bool retucked = Mathf.Abs(cover.CentreX - m_cover.CentreX) > 0.01f || cover.TuckSide != m_cover.TuckSide;
            m_wanted = true;
            m_player = player;
            m_cover = cover;
            m_middle = middle;
            // A new sleeper restarts the settle wait and the faster early rescans. A change of
            // tuck only brings the next look forward.
            if (changed)
            {
                m_measure?.Cancel();
                m_measure = null;
                m_since = Time.time;
                m_still = 0;
                m_lastHead = float.MaxValue;
                m_nextScan = 0f;
            }
            else if (retucked)
                m_nextScan = 0f;
        }

        public void Tick(MeshRenderer look)
        {
            if (m_wanted)
            {
                if (m_measure == null && Time.time >= m_nextScan && Settled())
                    m_measure = Measure.Start(m_player, m_bed.transform, m_body, m_middle);
                if (m_measure != null && m_measure.Poll())
                {
                    Lay(m_measure);
                    m_measure = null;
                    // Looks come every 2 s for the first 11 s (8 s plus the 3 s settle wait) after
                    // the sleeper arrives, then every 6 s.
                    m_nextScan = Time.time + (Time.time - m_since < RescanFirstFor + SettleWait ? RescanFirst : Rescan);
                }
            }
            Animate(look);
        }

        /// <summary>Whether the body has been still for a moment.
        /// </summary>
        private bool Settled()
        {
            // With no player (forced) or after the 3 s wait, the body counts as settled whether it
            // moved or not.
            if (m_player == null || Time.time - m_since > SettleWait)
                return true;
            if (Time.time < m_nextSettle)
                return false;
            // The head is sampled at most every Gather seconds, so two still samples in a row mean
            // about half a second without moving.
            m_nextSettle = Time.time + Gather;
            Transform head = Measure.Bone(m_player, "Head");
            if (head == null)
                return false;
            Vector3 headNow = m_bed.transform.InverseTransformPoint(head.position);
            Vector3 bodyNow = m_bed.transform.InverseTransformPoint(m_player.transform.position);

            // Only a head lying low on the bed counts as settled. A body that never settles is measured anyway once
            // the wait is over.
            bool beside = headNow.y < m_middle.y + 0.5f;
            // 0.0001 squared is a 1 cm movement of the body's root. The head's height must hold
            // within 1 cm as well.
            bool held = Mathf.Abs(headNow.y - m_lastHead) < 0.01f && (bodyNow - m_lastBody).sqrMagnitude < 0.0001f;
            m_lastHead = headNow.y;
            m_lastBody = bodyNow;
            m_still = beside && held ? m_still + 1 : 0;
            // It needs two still samples in a row; any movement, or a head raised more than 0.5
            // above the chest, starts the count again.
            return m_still >= 2;
        }

        /// <summary>Lays this piece over the body as it was just measured. The first lying brings the piece out; a
        /// later one is moved to only if it differs enough from the current one.
        /// </summary>
        private void Lay(Measure measure)
        {
            Field ground = m_bed.Near.Ground;
            Cover cover = m_cover;
            // A chest height within 4 cm of the one already laid is kept. Small breathing-sized
            // changes then cannot keep re-laying a piece that is out.
            cover.TopZ = IsOut && Mathf.Abs(measure.TopZ - TopZ) < 0.04f ? TopZ : measure.TopZ;
            Drape.Shape(ground, m_body, m_shape, m_scratch);
            Drape.Tuck(m_shape, in cover);
            Stretch = Drape.Lay(m_sheet, m_shape, in cover, m_laid);
            TopZ = cover.TopZ;
            Report = measure.Report;

            // A piece that is in, or still moving, takes the new lying straight away and starts or
            // keeps coming out; only a piece fully out reshapes by blending.
            if (!IsOut)
            {
                Keep(cover);
                m_direction = 1;
                return;
            }

            Moved(m_laid, m_now, out float mean, out float farthest);
            bool bigger = mean >= ReshapeMean || farthest >= ReshapeFarthest;
            // A reshape already running always takes the newer lying, even a small change, so it
            // blends to the latest measure.
            if (!m_reshaping && !bigger)
                return;

            Reshaped = string.Format("last reshaped at {0:F0} s ({1:F1} cm on average, {2:F0} at most)",
                Time.time, mean * 100f, farthest * 100f);
            // The blend starts from what is drawn now, not from the last target, so an interrupted
            // reshape carries on without a jump.
            m_now.CopyTo(m_from, 0);
            Keep(cover);
            m_reshaping = true;
            m_t = 0f;
        }

        /// <summary>Stores a new lying with the shape and the cover it was made against.
        /// </summary>
        private void Keep(Cover cover)
        {
            m_laid.CopyTo(m_to, 0);
            m_rollShape.CopyFrom(m_shape);
            m_rollCover = cover;
            m_rollStretch = Stretch;
        }

        private void GoBack()
        {
            if (!Showing)
                return;
            // Rolling back runs against m_to, so a half-finished reshape makes what is drawn now
            // the target to roll up from.
            if (m_reshaping)
            {
                m_now.CopyTo(m_to, 0);
                m_reshaping = false;
            }
            m_direction = -1;
        }

        /// <summary>How far these two lyings are from each other, on average and at their worst point.
        /// </summary>
        private static void Moved(Vector3[] a, Vector3[] b, out float mean, out float farthest)
        {
            float total = 0f;
            float worst = 0f;
            for (int i = 0; i < a.Length; i++)
            {
                float d = (a[i] - b[i]).magnitude;
                total += d;
                worst = Mathf.Max(worst, d);
            }
            // With an empty sheet this divides by zero and gives NaN.
            mean = total / a.Length;
            farthest = worst;
        }

        private void Animate(MeshRenderer look)
        {
            if (!Showing)
            {
                if (m_object.activeSelf)
                    m_object.SetActive(false);
                return;
            }

            // The look is copied only when the material changes, not every frame.
            if (m_renderer.sharedMaterial != look.sharedMaterial)
            {
                m_renderer.sharedMaterial = look.sharedMaterial;
                m_renderer.shadowCastingMode = look.shadowCastingMode;
                m_renderer.receiveShadows = look.receiveShadows;
                m_object.layer = look.gameObject.layer;
            }
            if (!m_object.activeSelf)
                m_object.SetActive(true);

            if (m_direction != 0)
            {
                // Going back, progress at exactly Gather already counts as lifting, so the return
                // uses the return time from the boundary on. Coming out, Gather itself already
                // rolls.
                bool lifting = m_progress < Gather || (m_direction < 0 && m_progress <= Gather);
                float duration = m_direction > 0
                    ? (lifting ? GatherTime : UnrollTime)
                    : (lifting ? ReturnTime : RollUpTime);
                float half = lifting ? Gather : 0.75f;
                // Gather and the 0.75 that follows split progress into a lift phase (0 to 0.25)
                // and a roll phase (0.25 to 1). Scaling the step by the phase's width makes each
                // phase take its own duration: lifting takes 0.35 s out and 0.3 s back, rolling
                // takes 1.1 s out and 0.7 s back.
                m_progress = Mathf.Clamp01(m_progress + m_direction * Time.deltaTime * half / (duration * Slow));
                Pose();
                Write(false, null, null);
                if (m_direction > 0 && m_progress >= 1f)
                    m_direction = 0;
                else if (m_direction < 0 && m_progress <= 0f)
                {
                    m_direction = 0;
                    m_object.SetActive(false);
                }
                return;
            }

            if (!m_reshaping)
                return;
            m_t = Mathf.Min(1f, m_t + Time.deltaTime / (ReshapeTime * Slow));
            float t = Mathf.SmoothStep(0f, 1f, m_t);
            for (int i = 0; i < m_now.Length; i++)
                m_now[i] = Vector3.LerpUnclamped(m_from[i], m_to[i], t);
            Write(false, null, null);
            if (m_t >= 1f)
                m_reshaping = false;
        }

        /// <summary>How this piece is drawn at this moment of being taken off and put back on.
        /// </summary>
        private void Pose()
        {
            // Visible length is the sheet's depth stretched by the lying it was rolled against.
            // With depth 2 and stretch 1.1 this is 2.2.
            float visible = (m_sheet.MaxZ - m_sheet.MinZ) * m_rollStretch;
            // The roll never starts longer than the piece can show. A short or squeezed sheet
            // starts fully visible rather than past its end.
            float start = Mathf.Min(RollStart, visible);
            if (m_progress <= Gather)
            {
                float half = m_progress / Gather;
                float t = Mathf.SmoothStep(0f, 1f, half);
                // The sine is zero at both ends of the lift, so the piece leaves and meets the bed
                // at its height and peaks at LiftHeight halfway.
                Vector3 lift = Vector3.up * (Mathf.Sin(half * Mathf.PI) * LiftHeight);
                // Both phases roll against the kept shape, cover and stretch and not the live
                // ones. A re-measure during the roll cannot make the piece jump.
                Drape.Roll(m_sheet, m_rollShape, m_rollCover, m_rollStretch, m_to, start, m_rolled);
                for (int i = 0; i < m_now.Length; i++)
                    m_now[i] = Vector3.LerpUnclamped(m_sheet.Rest[i], m_rolled[i], t) + lift;
            }
            else
            {
                // The roll phase maps progress 0.25..1 onto 0..1, so the rolled-out length grows
                // from start to the full visible length along the same curve.
                float half = Mathf.SmoothStep(0f, 1f, (m_progress - Gather) / 0.75f);
                Drape.Roll(m_sheet, m_rollShape, in m_rollCover, m_rollStretch, m_to, start + (visible - start) * half,
                    m_now);
            }
        }

        public void Rest()
        {
            m_measure?.Cancel();
            m_measure = null;
            m_wanted = false;
            m_player = null;
            if (!Showing)
                return;
            // This drops straight back into the bed with no roll-back animation, unlike GoBack.
            m_progress = 0f;
            m_direction = 0;
            m_reshaping = false;
            m_sheet.Rest.CopyTo(m_now, 0);
            Write(false, null, null);
            m_object.SetActive(false);
        }

        /// <summary>Writes both layers as they are now, the lower one facing down, and, the first time, the uv and
        /// triangles as well.
        /// </summary>
        private void Write(bool first, Vector2[] uv, int[] triangles)
        {
            int count = m_now.Length;
            for (int i = 0; i < count; i++)
                m_normals[i] = Vector3.zero;
            int[] local = m_sheet.Triangles;
            for (int i = 0; i < local.Length; i += 3)
            {
                int a = local[i];
                int b = local[i + 1];
                int c = local[i + 2];
                Vector3 normal = Vector3.Cross(m_now[b] - m_now[a], m_now[c] - m_now[a]);
                m_normals[a] += normal;
                m_normals[b] += normal;
                m_normals[c] += normal;
            }
            for (int i = 0; i < count; i++)
            {
                // A vertex whose faces cancel out or collapse gets an upward normal instead of a
                // NaN from normalising zero.
                Vector3 normal = m_normals[i].sqrMagnitude > 1e-12f ? m_normals[i].normalized : Vector3.up;
                m_normals[i] = normal;
                m_normals[count + i] = -normal;
                m_vertices[i] = m_now[i];
                // The lower layer sits Underside below the upper one along the normal, so the two
                // never fight in the depth buffer.
                m_vertices[count + i] = m_now[i] - normal * Underside;
            }
            m_mesh.vertices = m_vertices;
            m_mesh.normals = m_normals;
            if (first)
            {
                m_mesh.uv = uv;
                m_mesh.triangles = triangles;
            }
            m_mesh.RecalculateTangents();
            m_mesh.RecalculateBounds();
        }

        public void Destroy(bool now)
        {
            m_measure?.Cancel();
            m_measure = null;
            // DestroyImmediate frees at once, for use outside a frame such as when unloading.
            // Destroy waits until the end of the frame.
            if (now)
            {
                if (m_object != null)
                    UnityEngine.Object.DestroyImmediate(m_object);
                UnityEngine.Object.DestroyImmediate(m_mesh);
            }
            else
            {
                if (m_object != null)
                    UnityEngine.Object.Destroy(m_object);
                UnityEngine.Object.Destroy(m_mesh);
            }
        }

        public override string ToString()
        {
            return string.Format("side {0}'s fur: {1}{2}", m_side + 1, State,
                m_player != null ? ", over " + m_player.GetPlayerName() : (m_wanted ? ", over nobody (forced)" : ""))
                + (Showing
                    ? string.Format(", chest at z {0:F2}, stretched {1:F2}{2}", TopZ, Stretch,
                        Reshaped.Length > 0 ? ", " + Reshaped : "")
                    : "");
        }
    }
}
