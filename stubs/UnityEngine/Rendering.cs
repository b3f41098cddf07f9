// Stand-in for the Unity engine's drawing side: meshes, filters, renderers, skinning, the camera,
// graphics buffers and their readback, on the stand-in's own data. Nothing is put on a screen;
// "drawn" means a renderer's vertices were skinned at the end of a frame, as the engine does
// before it draws them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
	public class Material : Object { }

	public struct BoneWeight
	{
		public int boneIndex0;
		public float weight0;
	}

	public class Mesh : Object
	{
		Vector3[] m_vertices = new Vector3[0];
		Vector3[] m_normals = new Vector3[0];
		Vector2[] m_uv = new Vector2[0];
		int[] m_triangles = new int[0];
		int[][] m_subMeshes = { new int[0] };
		Bounds m_bounds;

		public BoneWeight[] boneWeights = new BoneWeight[0];
		public Matrix4x4[] bindposes = new Matrix4x4[0];

		/// <summary>False once the data lives on the graphics card only.</summary>
		public bool isReadable { get; private set; } = true;

		public int vertexCount => m_vertices.Length;
		public int subMeshCount { get => m_subMeshes.Length; set => Array.Resize(ref m_subMeshes, value); }
		public Bounds bounds => m_bounds;

		// Reading or writing an unreadable mesh's data gives nothing, as the engine does (with an error).
		T[] Read<T>(T[] data) => isReadable ? (T[])data.Clone() : new T[0];

		public Vector3[] vertices { get => Read(m_vertices); set { if (isReadable) m_vertices = (Vector3[])value.Clone(); } }
		public Vector3[] normals { get => Read(m_normals); set { if (isReadable) m_normals = (Vector3[])value.Clone(); } }
		public Vector2[] uv { get => Read(m_uv); set { if (isReadable) m_uv = (Vector2[])value.Clone(); } }
		public int[] triangles
		{
			get => Read(m_subMeshes.SelectMany(s => s).ToArray());
			set => SetTriangles(value, 0, true);
		}

		public void SetTriangles(int[] indices, int submesh, bool calculateBounds = true)
		{
			if (!isReadable) return;
			m_subMeshes[submesh] = (int[])indices.Clone();
			if (calculateBounds) RecalculateBounds();
		}

		public void GetVertices(List<Vector3> into)
		{
			into.Clear();
			if (isReadable) into.AddRange(m_vertices);
		}

		public void MarkDynamic() { }

		public void RecalculateTangents() { }

		public void RecalculateBounds()
		{
			if (m_vertices.Length == 0) { m_bounds = default; return; }
			Vector3 lo = m_vertices.Aggregate(Vector3.Min), hi = m_vertices.Aggregate(Vector3.Max);
			m_bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
		}

		/// <summary>Hands the data to the graphics card; with true it can no longer be read here.</summary>
		public void UploadMeshData(bool markNoLongerReadable)
		{
			if (markNoLongerReadable) isReadable = false;
		}

		/// <summary>The vertices as the engine keeps them, readable or not, for skinning and drawing.</summary>
		internal Vector3[] Data => m_vertices;

		protected override Object Copy()
		{
			var copy = (Mesh)MemberwiseClone();
			copy.m_subMeshes = m_subMeshes.Select(s => (int[])s.Clone()).ToArray();
			return copy;
		}
	}

	public class MeshFilter : Component
	{
		public Mesh sharedMesh;
	}

	public class Renderer : Component
	{
		public bool enabled = true;
		public Material sharedMaterial;
		public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
		public bool receiveShadows = true;
		/// <summary>Kept from being drawn while enabled, as the game hides a renderer.</summary>
		public bool forceRenderingOff;

		internal virtual Mesh DrawnMesh => TryGetComponent(out MeshFilter filter) ? filter.sharedMesh : null;

		/// <summary>Drawn: enabled, not kept from drawing, on an active object; the stand-in has no
		/// view to fall out of.</summary>
		public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;

		public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

		/// <summary>The mesh's box taken into world space, as an axis-aligned box.</summary>
		public Bounds bounds
		{
			get
			{
				Mesh mesh = DrawnMesh;
				if (mesh == null) return new Bounds(transform.position, Vector3.zero);
				Bounds local = mesh.bounds;
				Vector3 lo = Vector3.one * float.MaxValue, hi = Vector3.one * float.MinValue;
				for (int i = 0; i < 8; i++)
				{
					Vector3 corner = transform.TransformPoint(local.center + Vector3.Scale(local.extents,
						new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
					lo = Vector3.Min(lo, corner);
					hi = Vector3.Max(hi, corner);
				}
				return new Bounds((lo + hi) * 0.5f, hi - lo);
			}
		}
	}

	public class MeshRenderer : Renderer { }

	public class SkinnedMeshRenderer : Renderer
	{
		public Mesh sharedMesh;
		public Transform rootBone;
		public Transform[] bones = new Transform[0];
		public GraphicsBuffer.Target vertexBufferTarget = GraphicsBuffer.Target.Vertex;

		// The floats of the vertex buffer as last drawn, when it was drawn with a raw target.
		float[] m_drawn;

		static SkinnedMeshRenderer() => Engine.s_render += DrawAll;

		internal override Mesh DrawnMesh => sharedMesh;

		/// <summary>Each vertex moved rigidly by its bone, from the bind pose to the bone's pose now,
		/// in world space.</summary>
		Vector3[] Skin()
		{
			Vector3[] rest = sharedMesh.Data;
			var world = new Vector3[rest.Length];
			for (int i = 0; i < rest.Length; i++)
			{
				BoneWeight w = i < sharedMesh.boneWeights.Length ? sharedMesh.boneWeights[i] : default;
				Transform bone = w.boneIndex0 < bones.Length ? bones[w.boneIndex0] : null;
				world[i] = bone
					? (bone.localToWorldMatrix * sharedMesh.bindposes[w.boneIndex0]).MultiplyPoint3x4(rest[i])
					: localToWorldMatrix.MultiplyPoint3x4(rest[i]);
			}
			return world;
		}

		/// <summary>The current pose, in the renderer's own space (scale kept with useScale).</summary>
		public void BakeMesh(Mesh mesh, bool useScale)
		{
			Matrix4x4 toLocal = useScale ? transform.worldToLocalMatrix
				: Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
			mesh.vertices = Skin().Select(toLocal.MultiplyPoint3x4).ToArray();
			mesh.SetTriangles(sharedMesh.triangles, 0, true);
		}

		/// <summary>The skinned vertices as last drawn, position, normal and tangent (ten floats a
		/// vertex, in the root bone's space); null until drawn with a target that allows raw reads.
		/// </summary>
		public GraphicsBuffer GetVertexBuffer() => m_drawn == null ? null : new GraphicsBuffer(m_drawn);

		static void DrawAll()
		{
			foreach (SkinnedMeshRenderer r in FindObjectsByType<SkinnedMeshRenderer>(FindObjectsSortMode.None))
			{
				if (!r.isVisible || r.sharedMesh == null || (r.vertexBufferTarget & GraphicsBuffer.Target.Raw) == 0)
				{
					r.m_drawn = null;
					continue;
				}
				Matrix4x4 toRoot = (r.rootBone ? r.rootBone : r.transform).worldToLocalMatrix;
				Vector3[] skinned = r.Skin();
				r.m_drawn = new float[skinned.Length * 10];
				for (int i = 0; i < skinned.Length; i++)
				{
					Vector3 p = toRoot.MultiplyPoint3x4(skinned[i]);
					r.m_drawn[i * 10] = p.x;
					r.m_drawn[i * 10 + 1] = p.y;
					r.m_drawn[i * 10 + 2] = p.z;
					r.m_drawn[i * 10 + 4] = 1f;
				}
			}
		}
	}

	public class Camera : Behaviour
	{
		/// <summary>The first enabled camera tagged MainCamera.</summary>
		public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.tag == "MainCamera");
	}

	public sealed class GraphicsBuffer : IDisposable
	{
		[Flags]
		public enum Target { Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32 }

		internal float[] m_data;

		internal GraphicsBuffer(float[] data) => m_data = (float[])data.Clone();

		public void Dispose() => m_data = null;
	}

	public static class SystemInfo
	{
		/// <summary>Null where the process was started with -nographics, as a dedicated server is.</summary>
		public static GraphicsDeviceType graphicsDeviceType { get; set; } =
			Environment.GetCommandLineArgs().Contains("-nographics") ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;

		public static bool supportsAsyncGPUReadback => graphicsDeviceType != GraphicsDeviceType.Null;
	}
}

namespace UnityEngine.Rendering
{
	public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, OpenGLCore = 17, Metal = 16, Vulkan = 21 }

	public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

	public struct AsyncGPUReadbackRequest
	{
		internal float[] m_data;

		public bool hasError => m_data == null;

		public Unity.Collections.NativeArray<T> GetData<T>() where T : struct =>
			new((T[])(object)m_data);
	}

	public static class AsyncGPUReadback
	{
		static readonly List<(int frame, GraphicsBuffer buffer, Action<AsyncGPUReadbackRequest> callback)> s_asked = new();

		static AsyncGPUReadback() => Engine.s_render += Answer;

		/// <summary>Answered at the end of a later frame; a buffer disposed by then gives an error.</summary>
		public static void Request(GraphicsBuffer buffer, Action<AsyncGPUReadbackRequest> callback) =>
			s_asked.Add((Engine.s_frame, buffer, callback));

		static void Answer()
		{
			var due = s_asked.Where(a => a.frame < Engine.s_frame).ToArray();
			s_asked.RemoveAll(due.Contains);
			foreach (var (_, buffer, callback) in due)
				callback(new AsyncGPUReadbackRequest { m_data = buffer.m_data });
		}
	}
}

namespace Unity.Collections
{
	public struct NativeArray<T> where T : struct
	{
		readonly T[] m_items;

		public NativeArray(T[] items) => m_items = items;

		public int Length => m_items.Length;

		public T this[int index] => m_items[index];
	}
}
