// Stand-in for Managed DirectX 9 (skinned mesh conversion): no rendering or audio output.
// Plain conversions of a mesh and its SkinInformation into blended / indexed blended meshes with bone combinations.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.DirectX.Direct3D
{
    internal static class Skinning
    {
        /// <summary>Bones touching each vertex.</summary>
        public static List<int>[] VertexBones(SkinInformation s)
        {
            var r = new List<int>[s.NumberVertices];
            for (int v = 0; v < r.Length; v++) r[v] = new List<int>();
            for (int b = 0; b < s.NumberBones; b++)
                for (int i = 0; i < s.influenceVertices[b].Length; i++)
                {
                    int v = s.influenceVertices[b][i];
                    if (v < r.Length && s.influenceWeights[b][i] > s.MinBoneInfluence && !r[v].Contains(b)) r[v].Add(b);
                }
            return r;
        }

        /// <summary>Each vertex's strongest influences (at most max), weights summing to one.</summary>
        static List<KeyValuePair<int, float>>[] Influences(SkinInformation s, int max)
        {
            var r = new List<KeyValuePair<int, float>>[s.NumberVertices];
            for (int v = 0; v < r.Length; v++) r[v] = new List<KeyValuePair<int, float>>();
            for (int b = 0; b < s.NumberBones; b++)
                for (int i = 0; i < s.influenceVertices[b].Length; i++)
                {
                    int v = s.influenceVertices[b][i];
                    float w = s.influenceWeights[b][i];
                    if (v < r.Length && w > s.MinBoneInfluence) r[v].Add(new KeyValuePair<int, float>(b, w));
                }
            for (int v = 0; v < r.Length; v++)
            {
                var l = r[v].OrderByDescending(p => p.Value).Take(max).ToList();
                float sum = l.Sum(p => p.Value);
                r[v] = sum > 0 ? l.Select(p => new KeyValuePair<int, float>(p.Key, p.Value / sum)).ToList() : l;
            }
            return r;
        }

        static VertexFormats BlendFormat(VertexFormats fvf, int weights, bool indexed)
        {
            VertexFormats f = (fvf & ~VertexFormats.PositionMask & ~VertexFormats.LastBetaUByte4) | (weights == 0 ? VertexFormats.Position : (VertexFormats)(0x4 + 2 * weights));
            return indexed ? f | VertexFormats.LastBetaUByte4 : f;
        }

        /// <summary>
        /// Faces in attribute order, grouped greedily so each group uses at most paletteSize bones; every group gets its
        /// own copy of the vertices it uses. Returns the new mesh with one attribute (and bone combination) per group.
        /// </summary>
        static Mesh Convert(SkinInformation s, Mesh mesh, MeshFlags options, int paletteSize, int maxInfluences, bool indexed,
            out BoneCombination[] table, out int[] faceRemap, out int[] vertexRemap)
        {
            var infl = Influences(s, maxInfluences);
            int faces = mesh.NumberFaces;
            int[] idx = mesh.Indices;
            int[] order = Enumerable.Range(0, faces).OrderBy(f => mesh.attributes[f]).ThenBy(f => f).ToArray();

            var groups = new List<(int attrib, List<int> bones, List<int> faces)>();
            foreach (int f in order)
            {
                var fb = new HashSet<int>();
                for (int k = 0; k < 3; k++) foreach (var p in infl[idx[f * 3 + k]]) fb.Add(p.Key);
                var g = groups.Count > 0 ? groups[groups.Count - 1] : default;
                if (groups.Count == 0 || g.attrib != mesh.attributes[f] || g.bones.Union(fb).Count() > paletteSize)
                {
                    g = (mesh.attributes[f], new List<int>(), new List<int>());
                    groups.Add(g);
                }
                foreach (int b in fb) if (!g.bones.Contains(b)) g.bones.Add(b);
                g.faces.Add(f);
            }

            int weights = indexed ? maxInfluences - 1 : paletteSize - 1;
            VertexFormats fvf = BlendFormat(mesh.VertexFormat, Math.Max(0, weights) + (indexed ? 1 : 0), indexed);
            int stride = VertexInfo.Stride(fvf), wo = VertexInfo.WeightsOffset(fvf);
            byte[] converted = new byte[mesh.NumberVertices * stride];
            MeshOps.ConvertVertices(mesh.vb.Bytes.Data, mesh.VertexFormat, converted, fvf, mesh.NumberVertices);

            var vRemap = new List<int>(); var fRemap = new List<int>(); var newIdx = new List<int>(); var newAttr = new List<int>();
            var data = new List<byte>();
            table = new BoneCombination[groups.Count];
            for (int gi = 0; gi < groups.Count; gi++)
            {
                var g = groups[gi];
                int[] palette = Enumerable.Repeat(-1, Math.Max(paletteSize, g.bones.Count)).ToArray();
                for (int i = 0; i < g.bones.Count; i++) palette[i] = g.bones[i];
                var local = new Dictionary<int, int>();
                int vStart = vRemap.Count, fStart = fRemap.Count;
                foreach (int f in g.faces)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        int ov = idx[f * 3 + k];
                        if (!local.TryGetValue(ov, out int nv))
                        {
                            nv = vRemap.Count; local[ov] = nv; vRemap.Add(ov);
                            byte[] vtx = new byte[stride];
                            Buffer.BlockCopy(converted, ov * stride, vtx, 0, stride);
                            WriteBlend(vtx, wo, infl[ov], g.bones, weights, indexed);
                            data.AddRange(vtx);
                        }
                        newIdx.Add(nv);
                    }
                    fRemap.Add(f);
                    newAttr.Add(gi);
                }
                table[gi] = new BoneCombination
                {
                    AttribId = g.attrib, FaceStart = fStart, FaceCount = fRemap.Count - fStart,
                    VertexStart = vStart, VertexCount = vRemap.Count - vStart, BoneId = palette
                };
            }

            // Optimize flags in options are stripped here, so the returned mesh keeps the face
            // order of the groups built above. D3DX accepts these optimization flags in this
            // argument.
            MeshFlags flags = options & ~(MeshFlags.OptimizeCompact | MeshFlags.OptimizeAttributeSort | MeshFlags.OptimizeVertexCache | MeshFlags.OptimizeStripReorder | MeshFlags.OptimizeIgnoreVerts | MeshFlags.OptimizeDoNotSplit);
            if (mesh.Options.Use32Bit || vRemap.Count > 65535) flags |= MeshFlags.Use32Bit;
            Mesh m = new Mesh(fRemap.Count, vRemap.Count, flags, fvf, mesh.Device, data.ToArray(), newIdx.ToArray());
            m.attributes = newAttr.ToArray();
            MeshOps.BuildAttributeTable(m);
            faceRemap = fRemap.ToArray();
            vertexRemap = vRemap.ToArray();
            return m;
        }

        /// <summary>Indexed: weights of the vertex's influences and their palette slots (UBYTE4); non-indexed: a weight per palette slot.</summary>
        static void WriteBlend(byte[] vtx, int wo, List<KeyValuePair<int, float>> infl, List<int> palette, int weights, bool indexed)
        {
            float[] w = new float[Math.Max(0, weights)];
            if (indexed)
            {
                byte[] slots = new byte[4];
                for (int i = 0; i < infl.Count && i < 4; i++)
                {
                    slots[i] = (byte)palette.IndexOf(infl[i].Key);
                    if (i < w.Length) w[i] = infl[i].Value;
                }
                Buffer.BlockCopy(w, 0, vtx, wo, w.Length * 4);
                Buffer.BlockCopy(slots, 0, vtx, wo + w.Length * 4, 4);
            }
            else
            {
                for (int i = 0; i < w.Length && i < palette.Count; i++)
                    foreach (var p in infl) if (p.Key == palette[i]) w[i] = p.Value;
                Buffer.BlockCopy(w, 0, vtx, wo, w.Length * 4);
            }
        }

        public static Mesh Indexed(SkinInformation s, Mesh mesh, MeshFlags options, int paletteSize, out int maxVertexInfluence,
            out BoneCombination[] table, out int[] faceRemap, out int[] vertexRemap)
        {
            maxVertexInfluence = Math.Max(1, Math.Min(4, VertexBones(s).Select(l => l.Count).DefaultIfEmpty(0).Max()));
            return Convert(s, mesh, options, Math.Max(1, paletteSize), maxVertexInfluence, true, out table, out faceRemap, out vertexRemap);
        }

        public static Mesh Blended(SkinInformation s, Mesh mesh, MeshFlags options, out int maxFaceInfluence, out BoneCombination[] table)
        {
            List<int>[] vb = VertexBones(s);
            int[] idx = mesh.Indices;
            int max = 1;
            for (int f = 0; f < mesh.NumberFaces; f++)
                max = Math.Max(max, vb[idx[f * 3]].Union(vb[idx[f * 3 + 1]]).Union(vb[idx[f * 3 + 2]]).Count());
            maxFaceInfluence = Math.Min(4, max);
            return Convert(s, mesh, options, maxFaceInfluence, maxFaceInfluence, false, out table, out _, out _);
        }
    }
}
