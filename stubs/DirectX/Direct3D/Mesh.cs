// Stand-in for Managed DirectX 9 (meshes kept in memory): no rendering or audio output.
// Vertex, index and attribute data are kept and read back; DrawSubset draws nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.DirectX.Direct3D
{
    public struct AttributeRange
    {
        public int AttribId, FaceStart, FaceCount, VertexStart, VertexCount;
    }

    public class MeshOptions
    {
        internal MeshOptions(MeshFlags value) { Value = value; }
        public MeshFlags Value { get; }
        public bool Use32Bit => (Value & MeshFlags.Use32Bit) != 0;
    }

    public struct WeldEpsilons { }

    public abstract class BaseMesh : IDisposable
    {
        internal VertexBuffer vb;
        internal IndexBuffer ib;
        internal int[] attributes;
        internal AttributeRange[] attributeTable = new AttributeRange[0];
        internal VertexFormats fvf;
        internal int numFaces, numVertices;
        internal MeshFlags flags;

        internal void Init(int faces, int verts, MeshFlags options, VertexFormats format, Device device, byte[] vertexBytes = null, int[] indices = null)
        {
            numFaces = faces; numVertices = verts; flags = options; fvf = format; Device = device;
            vb = new VertexBuffer(device, vertexBytes ?? new byte[verts * VertexInfo.Stride(format)], format);
            bool sixteen = (options & MeshFlags.Use32Bit) == 0;
            ib = new IndexBuffer(device, indices != null ? IndexBuffer.IndexBytes(indices, sixteen) : new byte[faces * 3 * (sixteen ? 2 : 4)], sixteen);
            attributes = new int[faces];
        }

        public Device Device { get; private set; }
        public int NumberVertices => numVertices;
        public int NumberFaces => numFaces;
        public VertexFormats VertexFormat => fvf;
        public VertexBuffer VertexBuffer => vb;
        public IndexBuffer IndexBuffer => ib;
        public MeshOptions Options => new MeshOptions(flags);
        public bool Disposed { get; private set; }
        internal int Stride => VertexInfo.Stride(fvf);
        internal int[] Indices { get => ib.ReadIndices(); set => ib.Bytes.Data = IndexBuffer.IndexBytes(value, ib.Is16Bit); }

        public void DrawSubset(int attributeId) { }
        public void Dispose() { Disposed = true; }

        public GraphicsStream LockVertexBuffer(LockFlags flags) => vb.Lock(0, 0, flags);
        public Array LockVertexBuffer(Type typeVertex, LockFlags flags, params int[] ranks) => vb.Lock(0, typeVertex, flags, ranks);
        public void UnlockVertexBuffer() { vb.Unlock(); }
        public GraphicsStream LockIndexBuffer(LockFlags flags) => ib.Lock(0, 0, flags);
        public Array LockIndexBuffer(Type typeIndex, LockFlags flags, params int[] ranks) => ib.Lock(0, typeIndex, flags, ranks);
        public void UnlockIndexBuffer() { ib.Unlock(); }

        public AttributeRange[] GetAttributeTable() => (AttributeRange[])attributeTable.Clone();

        /// <summary>Faces sharing an edge (vertices matched by position within epsilon); -1 where none.</summary>
        public void GenerateAdjacency(float epsilon, int[] adjacency)
        {
            int[] adj = MeshOps.Adjacency(this, epsilon);
            Array.Copy(adj, adjacency, Math.Min(adj.Length, adjacency.Length));
        }

        /// <summary>
        /// The adjacency argument is ignored. Each face's unnormalised cross product is added to
        /// its three vertices by index, so larger faces weigh more and copies of a vertex at one
        /// position keep separate normals. A format without Normal returns with the data unchanged.
        /// </summary>
        public void ComputeNormals(int[] adjacency) { MeshOps.ComputeNormals(this); }

        /// <summary>A copy in another vertex format: components both formats have are carried over.</summary>
        public Mesh Clone(MeshFlags options, VertexFormats vertexFormat, Device device)
        {
            Mesh m = new Mesh(numFaces, numVertices, options, vertexFormat, device);
            MeshOps.ConvertVertices(vb.Bytes.Data, fvf, m.vb.Bytes.Data, vertexFormat, numVertices);
            m.Indices = Indices;
            m.attributes = (int[])attributes.Clone();
            m.attributeTable = (AttributeRange[])attributeTable.Clone();
            return m;
        }
    }

    public class Mesh : BaseMesh
    {
        public Mesh(int numFaces, int numVertices, MeshFlags options, VertexFormats vertexFormat, Device device)
        {
            Init(numFaces, numVertices, options, vertexFormat, device);
        }

        internal Mesh(int numFaces, int numVertices, MeshFlags options, VertexFormats vertexFormat, Device device, byte[] vertexBytes, int[] indices)
        {
            Init(numFaces, numVertices, options, vertexFormat, device, vertexBytes, indices);
        }

        public void SetVertexBufferData(object data, LockFlags flags) { vb.SetData(data, 0, flags); }
        public void SetIndexBufferData(object data, LockFlags flags) { ib.SetData(data, 0, flags); }
        public int[] LockAttributeBuffer(LockFlags flags) => (int[])attributes.Clone();
        public void UnlockAttributeBuffer(int[] attributeBuffer) { Array.Copy(attributeBuffer, attributes, Math.Min(attributes.Length, attributeBuffer.Length)); }
        public void SetAttributeTable(AttributeRange[] table) { attributeTable = (AttributeRange[])table.Clone(); }
        /// <summary>
        /// Checks nothing and never throws, whereas the library reports an invalid mesh as an
        /// error.
        /// </summary>
        public void Validate(GraphicsStream adjacency) { }

        /// <summary>Faces sorted by attribute (stable), the attribute table built; vertices keep their order.</summary>
        public void OptimizeInPlace(MeshFlags flags, int[] adjacencyIn, out int[] adjacencyOut, out int[] faceRemap, out GraphicsStream vertexRemap)
        {
            // The flags are ignored, so OptimizeVertexCache, OptimizeCompact and the strip options
            // change nothing here, whereas the library reorders or compacts faces and vertices for
            // them. The vertex remap is always the identity, for example 0, 1, 2 for three
            // vertices.
            MeshOps.Optimize(this, adjacencyIn, out adjacencyOut, out faceRemap, out int[] vr);
            vertexRemap = GraphicsStream.FromArray(vr);
        }
        public void OptimizeInPlace(MeshFlags flags, GraphicsStream adjacencyIn)
        {
            MeshOps.Optimize(this, MeshOps.Ints(adjacencyIn), out _, out _, out _);
        }

        /// <summary>Vertices identical in every byte are merged and the indices remapped.</summary>
        public void WeldVertices(WeldEpsilonsFlags flags, WeldEpsilons epsilons, GraphicsStream adjacencyIn, GraphicsStream adjacencyOut)
        {
            // The flags, epsilons and adjacencyIn are ignored, so vertices that differ in any byte
            // stay apart even where the library would weld them within the given epsilons.
            // adjacencyOut comes from edge matching at exact positions and is cut to the stream's
            // length.
            MeshOps.Weld(this);
            if (adjacencyOut != null)
            {
                int[] adj = MeshOps.Adjacency(this, 0f);
                adjacencyOut.Position = 0;
                adjacencyOut.Write(adj.Length * 4 <= adjacencyOut.Length ? adj : adj.Take((int)adjacencyOut.Length / 4).ToArray());
                adjacencyOut.Position = 0;
            }
        }

        /// <summary>A copy of the mesh (the data needs no cleaning); the adjacency is carried over.</summary>
        public static Mesh Clean(Mesh mesh, GraphicsStream adjacency, GraphicsStream adjacencyOut)
        {
            if (adjacency != null && adjacencyOut != null && adjacency != adjacencyOut)
            {
                adjacencyOut.Position = 0;
                adjacencyOut.Write(MeshOps.Ints(adjacency));
                adjacencyOut.Position = 0;
            }
            return mesh.Clone(mesh.flags, mesh.fvf, mesh.Device);
        }

        public static Mesh Sphere(Device device, float radius, int slices, int stacks) => MeshOps.Sphere(device, radius, slices, stacks);
        public static Mesh Torus(Device device, float innerRadius, float outerRadius, int sides, int rings) => MeshOps.Torus(device, innerRadius, outerRadius, sides, rings);

        // .x files
        public static Mesh FromFile(string filename, MeshFlags options, Device device) =>
            XFile.LoadMesh(XFile.OpenRead(filename), options, device, out _, out _);
        public static Mesh FromFile(string filename, MeshFlags options, Device device, out ExtendedMaterial[] materials) =>
            XFile.LoadMesh(XFile.OpenRead(filename), options, device, out _, out materials);
        public static Mesh FromFile(string filename, MeshFlags options, Device device, out GraphicsStream adjacency) =>
            XFile.LoadMesh(XFile.OpenRead(filename), options, device, out adjacency, out _);
        public static Mesh FromFile(string filename, MeshFlags options, Device device, out GraphicsStream adjacency, out ExtendedMaterial[] materials) =>
            XFile.LoadMesh(XFile.OpenRead(filename), options, device, out adjacency, out materials);
        public static Mesh FromStream(Stream stream, MeshFlags options, Device device, out ExtendedMaterial[] materials) =>
            XFile.LoadMesh(XFile.Read(stream), options, device, out _, out materials);
        public static Mesh FromStream(Stream stream, MeshFlags options, Device device, out GraphicsStream adjacency, out ExtendedMaterial[] materials) =>
            XFile.LoadMesh(XFile.Read(stream), options, device, out adjacency, out materials);

        /// <summary>
        /// adjacency and format are ignored, so the same XFile writer produces the file whatever
        /// format is asked for, whereas the library writes text, binary or compressed .x as chosen.
        /// The Stream overload below behaves the same way.
        /// </summary>
        public void Save(string filename, int[] adjacency, ExtendedMaterial[] materials, XFileFormat format)
        {
            using (FileStream fs = new FileStream(XFile.PathOf(filename), FileMode.Create, FileAccess.Write)) XFile.SaveMesh(fs, this, materials);
        }
        public void Save(Stream stream, int[] adjacency, ExtendedMaterial[] materials, XFileFormat format) { XFile.SaveMesh(stream, this, materials); }

        public static AnimationRootFrame LoadHierarchyFromFile(string filename, MeshFlags options, Device device, AllocateHierarchy allocHierarchy, LoadUserData userDataLoader) =>
            XFile.LoadHierarchy(XFile.OpenRead(filename), options, device, allocHierarchy);
        public static AnimationRootFrame LoadHierarchy(Stream stream, MeshFlags options, Device device, AllocateHierarchy allocHierarchy, LoadUserData userDataLoader) =>
            XFile.LoadHierarchy(XFile.Read(stream), options, device, allocHierarchy);
        public static void SaveHierarchyToFile(string filename, XFileFormat format, Frame frameRoot, AnimationController animationController, SaveUserData userDataSaver)
        {
            using (FileStream fs = new FileStream(XFile.PathOf(filename), FileMode.Create, FileAccess.Write)) XFile.SaveHierarchy(fs, frameRoot, animationController);
        }
    }

    /// <summary>Progressive mesh: holds the full mesh; the level of detail asked for is kept (clamped), all faces stay.</summary>
    public class ProgressiveMesh : BaseMesh
    {
        int lodVertices, lodFaces;
        /// <summary>
        /// adjacency, vertexWeights, minValue and options are ignored, and no simplification data
        /// is built as the library would build it.
        /// </summary>
        public ProgressiveMesh(Mesh mesh, GraphicsStream adjacency, float[] vertexWeights, int minValue, MeshFlags options) { Take(mesh); }
        void Take(Mesh m)
        {
            Init(m.NumberFaces, m.NumberVertices, m.flags, m.fvf, m.Device, (byte[])m.vb.Bytes.Data.Clone(), m.Indices);
            attributes = (int[])m.attributes.Clone();
            attributeTable = (AttributeRange[])m.attributeTable.Clone();
            lodVertices = numVertices; lodFaces = numFaces;
        }
        public int MaxVertices => numVertices;
        public int MaxFaces => numFaces;
        public new int NumberVertices { get => lodVertices; set => lodVertices = Math.Max(1, Math.Min(value, numVertices)); }
        public new int NumberFaces { get => lodFaces; set => lodFaces = Math.Max(1, Math.Min(value, numFaces)); }
        /// <summary>
        /// The flags are ignored. The copy keeps this mesh's own flags and all of its faces,
        /// whatever level of detail was set.
        /// </summary>
        public Mesh Optimize(MeshFlags flags) => base.Clone(this.flags, fvf, Device);
        public new ProgressiveMesh Clone(MeshFlags options, VertexFormats vertexFormat, Device device) => new ProgressiveMesh(base.Clone(options, vertexFormat, device), null, null, 1, options);
    }

    /// <summary>Mesh algorithms: adjacency, normals, vertex format conversion, optimisation remaps, shapes.</summary>
    internal static class MeshOps
    {
        public static int[] Ints(GraphicsStream s) => s == null ? null : (int[])new GraphicsStream(s.GetBuffer(), s.Offset, (int)s.Length).Read(typeof(int), (int)s.Length / 4);

        public static Vector3 Position(byte[] d, int stride, int i)
        {
            int o = i * stride;
            return new Vector3(BitConverter.ToSingle(d, o), BitConverter.ToSingle(d, o + 4), BitConverter.ToSingle(d, o + 8));
        }
        static void PutFloats(byte[] d, int o, params float[] f) { Buffer.BlockCopy(f, 0, d, o, f.Length * 4); }

        public static int[] Adjacency(BaseMesh m, float epsilon)
        {
            int[] idx = m.Indices;
            int stride = m.Stride, n = m.NumberVertices;
            byte[] d = m.vb.Bytes.Data;
            // vertices at the same position (within epsilon) count as one
            int[] rep = new int[n];
            var cells = new Dictionary<Vector3, int>();
            for (int i = 0; i < n; i++)
            {
                Vector3 p = Position(d, stride, i);
                // The library compares positions within epsilon, but here each position is snapped
                // to a grid of epsilon-sized cells, so two points closer than epsilon can land in
                // different cells. For epsilon 0.1, X values 0.149 and 0.151 round to cells 1 and
                // 2, and their edges are not matched. With epsilon 0, positions must be equal.
                if (epsilon > 0) p = new Vector3((float)Math.Round(p.X / epsilon), (float)Math.Round(p.Y / epsilon), (float)Math.Round(p.Z / epsilon));
                rep[i] = cells.TryGetValue(p, out int r) ? r : (cells[p] = i);
            }
            int faces = m.NumberFaces;
            int[] adj = new int[faces * 3];
            var edges = new Dictionary<long, int>();
            for (int f = 0; f < faces; f++)
                for (int e = 0; e < 3; e++)
                {
                    adj[f * 3 + e] = -1;
                    long key = (long)rep[idx[f * 3 + e]] << 32 | (uint)rep[idx[f * 3 + (e + 1) % 3]];
                    if (!edges.ContainsKey(key)) edges[key] = f * 3 + e;
                }
            for (int f = 0; f < faces; f++)
                for (int e = 0; e < 3; e++)
                {
                    long rev = (long)rep[idx[f * 3 + (e + 1) % 3]] << 32 | (uint)rep[idx[f * 3 + e]];
                    if (edges.TryGetValue(rev, out int other) && other / 3 != f) adj[f * 3 + e] = other / 3;
                }
            return adj;
        }

        public static void ComputeNormals(BaseMesh m)
        {
            if (!VertexInfo.Has(m.fvf, VertexFormats.Normal)) return;
            int stride = m.Stride, no = VertexInfo.NormalOffset(m.fvf);
            byte[] d = m.vb.Bytes.Data;
            int[] idx = m.Indices;
            Vector3[] sum = new Vector3[m.NumberVertices];
            for (int f = 0; f < m.NumberFaces; f++)
            {
                int a = idx[f * 3], b = idx[f * 3 + 1], c = idx[f * 3 + 2];
                Vector3 pa = Position(d, stride, a);
                Vector3 fn = Vector3.Cross(Position(d, stride, b) - pa, Position(d, stride, c) - pa);
                sum[a] += fn; sum[b] += fn; sum[c] += fn;
            }
            for (int i = 0; i < sum.Length; i++)
            {
                Vector3 v = Vector3.Normalize(sum[i]);
                PutFloats(d, i * stride + no, v.X, v.Y, v.Z);
            }
        }

        /// <summary>Copies position, blend weights, normal, colours and texture coordinates the two formats share.</summary>
        public static void ConvertVertices(byte[] src, VertexFormats sf, byte[] dst, VertexFormats df, int count)
        {
            int ss = VertexInfo.Stride(sf), ds = VertexInfo.Stride(df);
            if (sf == df) { Buffer.BlockCopy(src, 0, dst, 0, Math.Min(src.Length, dst.Length)); return; }
            int sw = VertexInfo.Weights(sf), dw = VertexInfo.Weights(df);
            for (int i = 0; i < count; i++)
            {
                int s = i * ss, t = i * ds;
                Buffer.BlockCopy(src, s, dst, t, Math.Min(VertexInfo.PositionSize(sf), VertexInfo.PositionSize(df)));
                // weights: the last one is the blend indices when LastBetaUByte4 is set on both sides
                bool si = VertexInfo.Has(sf, VertexFormats.LastBetaUByte4), di = VertexInfo.Has(df, VertexFormats.LastBetaUByte4);
                int sWeights = si ? sw - 1 : sw, dWeights = di ? dw - 1 : dw;
                Buffer.BlockCopy(src, s + VertexInfo.WeightsOffset(sf), dst, t + VertexInfo.WeightsOffset(df), 4 * Math.Max(0, Math.Min(sWeights, dWeights)));
                if (si && di && sw > 0 && dw > 0)
                    Buffer.BlockCopy(src, s + VertexInfo.WeightsOffset(sf) + 4 * (sw - 1), dst, t + VertexInfo.WeightsOffset(df) + 4 * (dw - 1), 4);
                if (VertexInfo.Has(sf, VertexFormats.Normal) && VertexInfo.Has(df, VertexFormats.Normal))
                    Buffer.BlockCopy(src, s + VertexInfo.NormalOffset(sf), dst, t + VertexInfo.NormalOffset(df), 12);
                if (VertexInfo.Has(df, VertexFormats.Diffuse))
                {
                    if (VertexInfo.Has(sf, VertexFormats.Diffuse)) Buffer.BlockCopy(src, s + VertexInfo.DiffuseOffset(sf), dst, t + VertexInfo.DiffuseOffset(df), 4);
                    else Buffer.BlockCopy(BitConverter.GetBytes(-1), 0, dst, t + VertexInfo.DiffuseOffset(df), 4);
                }
                if (VertexInfo.Has(sf, VertexFormats.Specular) && VertexInfo.Has(df, VertexFormats.Specular))
                    Buffer.BlockCopy(src, s + VertexInfo.SpecularOffset(sf), dst, t + VertexInfo.SpecularOffset(df), 4);
                int tc = Math.Min(VertexInfo.TexCount(sf), VertexInfo.TexCount(df));
                for (int k = 0; k < tc; k++)
                    Buffer.BlockCopy(src, s + VertexInfo.TexOffset(sf, k), dst, t + VertexInfo.TexOffset(df, k), Math.Min(VertexInfo.TexSizeOf(sf, k), VertexInfo.TexSizeOf(df, k)));
            }
        }

        /// <summary>Stable sort of the faces by attribute id, with the attribute table; vertices stay where they are.</summary>
        public static void Optimize(BaseMesh m, int[] adjacencyIn, out int[] adjacencyOut, out int[] faceRemap, out int[] vertexRemap)
        {
            int faces = m.NumberFaces;
            int[] order = new int[faces];
            for (int i = 0; i < faces; i++) order[i] = i;
            int[] attr = m.attributes;
            Array.Sort(order, (a, b) => attr[a] != attr[b] ? attr[a].CompareTo(attr[b]) : a.CompareTo(b));
            int[] idx = m.Indices, newIdx = new int[idx.Length], newAttr = new int[faces], newPos = new int[faces];
            for (int i = 0; i < faces; i++)
            {
                Array.Copy(idx, order[i] * 3, newIdx, i * 3, 3);
                newAttr[i] = attr[order[i]];
                newPos[order[i]] = i;
            }
            m.Indices = newIdx;
            m.attributes = newAttr;
            faceRemap = order;
            adjacencyOut = new int[faces * 3];
            for (int i = 0; i < faces * 3; i++)
            {
                int a = adjacencyIn != null && order[i / 3] * 3 + i % 3 < adjacencyIn.Length ? adjacencyIn[order[i / 3] * 3 + i % 3] : -1;
                adjacencyOut[i] = a < 0 || a >= faces ? -1 : newPos[a];
            }
            if (adjacencyIn != null) Array.Copy(adjacencyOut, adjacencyIn, Math.Min(adjacencyIn.Length, adjacencyOut.Length));
            vertexRemap = new int[m.NumberVertices];
            for (int i = 0; i < vertexRemap.Length; i++) vertexRemap[i] = i;
            BuildAttributeTable(m);
        }

        public static void BuildAttributeTable(BaseMesh m)
        {
            var table = new List<AttributeRange>();
            int[] idx = m.Indices;
            for (int f = 0; f < m.NumberFaces; f++)
            {
                if (table.Count == 0 || table[table.Count - 1].AttribId != m.attributes[f])
                    table.Add(new AttributeRange { AttribId = m.attributes[f], FaceStart = f, VertexStart = int.MaxValue });
                AttributeRange r = table[table.Count - 1];
                r.FaceCount++;
                for (int k = 0; k < 3; k++)
                {
                    int v = idx[f * 3 + k];
                    int end = r.VertexCount == 0 ? v + 1 : Math.Max(r.VertexStart + r.VertexCount, v + 1);
                    r.VertexStart = Math.Min(r.VertexStart, v);
                    r.VertexCount = end - r.VertexStart;
                }
                table[table.Count - 1] = r;
            }
            m.attributeTable = table.ToArray();
        }

        /// <summary>Merges byte-identical vertices and compacts the vertex buffer.</summary>
        public static void Weld(BaseMesh m)
        {
            int stride = m.Stride, n = m.NumberVertices;
            byte[] d = m.vb.Bytes.Data;
            var seen = new Dictionary<string, int>();
            int[] map = new int[n];
            var keep = new List<int>();
            for (int i = 0; i < n; i++)
            {
                string key = Convert.ToBase64String(d, i * stride, stride);
                if (!seen.TryGetValue(key, out int j)) { j = keep.Count; seen[key] = j; keep.Add(i); }
                map[i] = j;
            }
            byte[] nd = new byte[keep.Count * stride];
            for (int i = 0; i < keep.Count; i++) Buffer.BlockCopy(d, keep[i] * stride, nd, i * stride, stride);
            int[] idx = m.Indices;
            for (int i = 0; i < idx.Length; i++) idx[i] = map[idx[i]];
            m.vb.Bytes.Data = nd;
            m.numVertices = keep.Count;
            m.Indices = idx;
            if (m.attributeTable.Length > 0) BuildAttributeTable(m);
        }

        static Mesh Build(Device device, List<float> verts, List<int> idx)
        {
            VertexFormats f = VertexFormats.Position | VertexFormats.Normal;
            int nv = verts.Count / 6;
            byte[] data = new byte[verts.Count * 4];
            Buffer.BlockCopy(verts.ToArray(), 0, data, 0, data.Length);
            MeshFlags flags = MeshFlags.Managed | (nv > 65535 ? MeshFlags.Use32Bit : 0);
            Mesh m = new Mesh(idx.Count / 3, nv, flags, f, device, data, idx.ToArray());
            BuildAttributeTable(m);
            return m;
        }

        public static Mesh Sphere(Device device, float radius, int slices, int stacks)
        {
            var v = new List<float>(); var idx = new List<int>();
            // The library's sphere has one vertex per pole and no seam copies, but here every row,
            // poles included, holds slices + 1 vertices. For slices 4 and stacks 3 this builds 20
            // vertices and 24 faces, 8 of them collapsed at the poles, against 10 vertices and 16
            // faces in the library.
            for (int i = 0; i <= stacks; i++)
            {
                double phi = Math.PI * i / stacks;
                for (int j = 0; j <= slices; j++)
                {
                    double th = 2 * Math.PI * j / slices;
                    float nx = (float)(Math.Sin(phi) * Math.Cos(th)), ny = (float)(Math.Sin(phi) * Math.Sin(th)), nz = (float)Math.Cos(phi);
                    v.AddRange(new[] { nx * radius, ny * radius, nz * radius, nx, ny, nz });
                }
            }
            Grid(idx, stacks, slices);
            return Build(device, v, idx);
        }

        public static Mesh Torus(Device device, float inner, float outer, int sides, int rings)
        {
            var v = new List<float>(); var idx = new List<int>();
            // Seam vertices are duplicated here as well: sides 4 and rings 3 give 20 vertices,
            // against sides × rings, which is 12, in the library. Both have 24 faces.
            for (int i = 0; i <= rings; i++)
            {
                double th = 2 * Math.PI * i / rings;
                for (int j = 0; j <= sides; j++)
                {
                    double ph = 2 * Math.PI * j / sides;
                    float nx = (float)(Math.Cos(ph) * Math.Cos(th)), ny = (float)(Math.Cos(ph) * Math.Sin(th)), nz = (float)Math.Sin(ph);
                    float r = outer + inner * (float)Math.Cos(ph);
                    v.AddRange(new[] { r * (float)Math.Cos(th), r * (float)Math.Sin(th), inner * nz, nx, ny, nz });
                }
            }
            Grid(idx, rings, sides);
            return Build(device, v, idx);
        }

        static void Grid(List<int> idx, int rows, int cols)
        {
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                {
                    int a = i * (cols + 1) + j, b = a + cols + 1;
                    idx.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
        }
    }
}
