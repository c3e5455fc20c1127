// Stand-in for Managed DirectX 9 (.x files): no rendering or audio output.
// A text .x reader and writer for the templates the programs load and save: Frame, FrameTransformMatrix, Mesh,
// MeshNormals, MeshTextureCoords, MeshVertexColors, MeshMaterialList, Material, TextureFilename, XSkinMeshHeader,
// SkinWeights, AnimationSet/Animation/AnimationKey. Other templates are skipped. Binary requests are written as text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.DirectX.Direct3D
{
    internal static class XFile
    {
        /// <summary>A data object: its template type, name, data tokens (numbers and strings), children and references.</summary>
        internal class XObject
        {
            public string Type, Name;
            public readonly List<string> Data = new List<string>();
            public readonly List<XObject> Children = new List<XObject>();
            public readonly List<string> References = new List<string>();
            int pos;
            public XObject Child(string type) => Children.FirstOrDefault(c => c.Type == type);
            public int Int() => (int)double.Parse(Data[pos++], CultureInfo.InvariantCulture);
            public float Float() => float.Parse(Data[pos++], NumberStyles.Float, CultureInfo.InvariantCulture);
            public string Str() { string s = Data[pos++]; return s.Length > 0 && s[0] == '"' ? s.Substring(1, s.Length - 2).Replace("\\\\", "\\") : s; }   // "\\" stands for one backslash
            public Matrix Matrix()
            {
                Matrix m = new Matrix();
                m.M11 = Float(); m.M12 = Float(); m.M13 = Float(); m.M14 = Float();
                m.M21 = Float(); m.M22 = Float(); m.M23 = Float(); m.M24 = Float();
                m.M31 = Float(); m.M32 = Float(); m.M33 = Float(); m.M34 = Float();
                m.M41 = Float(); m.M42 = Float(); m.M43 = Float(); m.M44 = Float();
                return m;
            }
        }

        public static string PathOf(string file) => file.Replace('\\', '/');

        public static List<XObject> OpenRead(string file) => Parse(File.ReadAllBytes(PathOf(file)));

        public static List<XObject> Read(Stream s)
        {
            MemoryStream ms = new MemoryStream();
            if (s.CanSeek && s.Position == s.Length) s.Position = 0;   // a stream just written is read from its start
            s.CopyTo(ms);
            return Parse(ms.ToArray());
        }

        // ---------------------------------------------------------------- reading

        static List<XObject> Parse(byte[] bytes)
        {
            if (bytes.Length < 16 || Encoding.ASCII.GetString(bytes, 0, 4) != "xof ")
                throw new InvalidDataException("not a .x file");
            string format = Encoding.ASCII.GetString(bytes, 8, 4);
            // Binary and compressed .x files raise NotSupportedException here, while D3DX loads
            // those formats as well as text.
            if (format != "txt ") throw new NotSupportedException("the stand-in reads text .x files only (format '" + format.Trim() + "')");
            List<string> tokens = Tokenize(Encoding.UTF8.GetString(bytes, 16, bytes.Length - 16));
            int i = 0;
            var top = new List<XObject>();
            while (i < tokens.Count)
            {
                if (tokens[i] == "template") { SkipBlock(tokens, ref i); continue; }
                if (tokens[i] == "{" || tokens[i] == "}") { i++; continue; }
                top.Add(ParseObject(tokens, ref i));
            }
            return top;
        }

        static List<string> Tokenize(string s)
        {
            var t = new List<string>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c) || c == ';' || c == ',') { i++; continue; }
                if (c == '#' || (c == '/' && i + 1 < s.Length && s[i + 1] == '/')) { while (i < s.Length && s[i] != '\n') i++; continue; }
                if (c == '{' || c == '}') { t.Add(c.ToString()); i++; continue; }
                if (c == '"')
                {
                    int e = s.IndexOf('"', i + 1);
                    if (e < 0) e = s.Length - 1;
                    t.Add(s.Substring(i, e - i + 1));
                    i = e + 1;
                    continue;
                }
                if (c == '<') { int e = s.IndexOf('>', i); i = e < 0 ? s.Length : e + 1; continue; }   // GUIDs are not needed
                int st = i;
                while (i < s.Length && !char.IsWhiteSpace(s[i]) && ";,{}\"<".IndexOf(s[i]) < 0) i++;
                t.Add(s.Substring(st, i - st));
            }
            return t;
        }

        static void SkipBlock(List<string> t, ref int i)
        {
            while (i < t.Count && t[i] != "{") i++;
            int depth = 0;
            do { if (t[i] == "{") depth++; else if (t[i] == "}") depth--; i++; } while (i < t.Count && depth > 0);
        }

        static bool IsData(string tok) => tok[0] == '"' || double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out _);

        static XObject ParseObject(List<string> t, ref int i)
        {
            XObject o = new XObject { Type = t[i++] };
            if (i < t.Count && t[i] != "{") { string n = t[i++]; o.Name = n[0] == '"' ? n.Substring(1, n.Length - 2) : n; }
            while (i < t.Count && t[i] != "{") i++;
            i++;
            while (i < t.Count && t[i] != "}")
            {
                string tok = t[i];
                if (tok == "{")
                {
                    i++;
                    if (i < t.Count && t[i] != "}") o.References.Add(t[i].Trim('"'));
                    while (i < t.Count && t[i] != "}") i++;
                    i++;
                }
                else if (IsData(tok)) { o.Data.Add(tok); i++; }
                else o.Children.Add(ParseObject(t, ref i));
            }
            i++;
            return o;
        }

        /// <summary>A mesh read from a Mesh object, with its materials and skin weights.</summary>
        class LoadedMesh
        {
            public Mesh Mesh;
            public ExtendedMaterial[] Materials;
            public SkinInformation Skin;
            public int[] Adjacency;
        }

        static LoadedMesh BuildMesh(XObject x, MeshFlags options, Device device, Dictionary<string, XObject> namedMaterials)
        {
            int nPos = x.Int();
            Vector3[] pos = new Vector3[nPos];
            for (int i = 0; i < nPos; i++) pos[i] = new Vector3(x.Float(), x.Float(), x.Float());
            int nFaces = x.Int();
            var faceCorners = new List<int[]>();
            for (int f = 0; f < nFaces; f++)
            {
                int k = x.Int();
                int[] c = new int[k];
                for (int j = 0; j < k; j++) c[j] = x.Int();
                faceCorners.Add(c);
            }

            // normals: per face corner (split a position when its corners use different normals)
            XObject xn = x.Child("MeshNormals");
            Vector3[] normals = null; List<int[]> normalFaces = null;
            if (xn != null)
            {
                int nn = xn.Int();
                normals = new Vector3[nn];
                for (int i = 0; i < nn; i++) normals[i] = new Vector3(xn.Float(), xn.Float(), xn.Float());
                int nf = xn.Int();
                normalFaces = new List<int[]>();
                for (int f = 0; f < nf; f++)
                {
                    int k = xn.Int();
                    int[] c = new int[k];
                    for (int j = 0; j < k; j++) c[j] = xn.Int();
                    normalFaces.Add(c);
                }
            }
            XObject xt = x.Child("MeshTextureCoords");
            float[] uv = null;
            if (xt != null)
            {
                int n = xt.Int();
                uv = new float[n * 2];
                for (int i = 0; i < n * 2; i++) uv[i] = xt.Float();
            }
            XObject xc = x.Child("MeshVertexColors");
            int[] colors = null;
            if (xc != null)
            {
                colors = new int[nPos];
                for (int i = 0; i < nPos; i++) colors[i] = -1;
                int n = xc.Int();
                for (int i = 0; i < n; i++)
                {
                    int v = xc.Int();
                    float r = xc.Float(), g = xc.Float(), b = xc.Float(), a = xc.Float();
                    if (v < nPos) colors[v] = new ColorValue(r, g, b, a).ToArgb();
                }
            }

            // vertices: one per (position, normal) pair in order of first use
            var vertexOf = new Dictionary<long, int>();
            var srcPos = new List<int>(); var srcNormal = new List<int>();
            for (int i = 0; i < nPos; i++)
            {
                vertexOf[(long)i << 32 | 0xFFFFFFFFL] = i;   // positions keep their index when no normal splits them
                srcPos.Add(i); srcNormal.Add(-1);
            }
            var tris = new List<int>(); var triFace = new List<int>();
            for (int f = 0; f < faceCorners.Count; f++)
            {
                int[] c = faceCorners[f];
                int[] nc = normalFaces != null && f < normalFaces.Count ? normalFaces[f] : null;
                int[] v = new int[c.Length];
                for (int j = 0; j < c.Length; j++)
                {
                    int p = c[j], n = nc != null && j < nc.Length ? nc[j] : -1;
                    if (n < 0) { v[j] = p; continue; }
                    if (srcNormal[p] == -1) { srcNormal[p] = n; vertexOf[(long)p << 32 | (uint)n] = p; v[j] = p; continue; }
                    long key = (long)p << 32 | (uint)n;
                    if (!vertexOf.TryGetValue(key, out int idx))
                    {
                        idx = srcPos.Count; srcPos.Add(p); srcNormal.Add(n);
                        vertexOf[key] = idx;
                    }
                    v[j] = idx;
                }
                for (int j = 1; j + 1 < v.Length; j++) { tris.Add(v[0]); tris.Add(v[j]); tris.Add(v[j + 1]); triFace.Add(f); }
            }

            VertexFormats fvf = VertexFormats.Position;
            if (normals != null) fvf |= VertexFormats.Normal;
            if (colors != null) fvf |= VertexFormats.Diffuse;
            if (uv != null) fvf |= VertexFormats.Texture1;
            int nVerts = srcPos.Count, stride = VertexInfo.Stride(fvf);
            byte[] data = new byte[nVerts * stride];
            for (int i = 0; i < nVerts; i++)
            {
                int o = i * stride, p = srcPos[i];
                Put(data, o, pos[p].X, pos[p].Y, pos[p].Z);
                if (normals != null)
                {
                    Vector3 n = srcNormal[i] >= 0 && srcNormal[i] < normals.Length ? normals[srcNormal[i]] : Vector3.Empty;
                    Put(data, o + VertexInfo.NormalOffset(fvf), n.X, n.Y, n.Z);
                }
                if (colors != null) System.Buffer.BlockCopy(BitConverter.GetBytes(colors[p]), 0, data, o + VertexInfo.DiffuseOffset(fvf), 4);
                if (uv != null && p * 2 + 1 < uv.Length) Put(data, o + VertexInfo.TexOffset(fvf, 0), uv[p * 2], uv[p * 2 + 1]);
            }
            if (nVerts > 65535) options |= MeshFlags.Use32Bit;
            Mesh mesh = new Mesh(tris.Count / 3, nVerts, options, fvf, device, data, tris.ToArray());

            // materials
            var materials = new List<ExtendedMaterial>();
            XObject xm = x.Child("MeshMaterialList");
            if (xm != null)
            {
                int nMat = xm.Int(), nIdx = xm.Int();
                int[] faceMat = new int[nIdx];
                for (int i = 0; i < nIdx; i++) faceMat[i] = xm.Int();
                for (int t = 0; t < triFace.Count; t++)
                    mesh.attributes[t] = faceMat.Length == 0 ? 0 : faceMat[Math.Min(triFace[t], faceMat.Length - 1)];
                var matObjects = new List<XObject>(xm.Children.Where(c => c.Type == "Material"));
                foreach (string r in xm.References) if (namedMaterials.TryGetValue(r, out XObject mo)) matObjects.Add(mo);
                foreach (XObject mo in matObjects.Take(nMat == 0 ? matObjects.Count : nMat)) materials.Add(ReadMaterial(mo));
            }
            MeshOps.BuildAttributeTable(mesh);

            // skin weights: vertices refer to positions, so every vertex split from a position gets its weights
            SkinInformation skin = null;
            var weights = x.Children.Where(c => c.Type == "SkinWeights").ToList();
            if (weights.Count > 0)
            {
                var copies = new List<int>[nPos];
                for (int i = 0; i < nVerts; i++) (copies[srcPos[i]] ?? (copies[srcPos[i]] = new List<int>())).Add(i);
                skin = new SkinInformation(nVerts, fvf, weights.Count);
                for (int b = 0; b < weights.Count; b++)
                {
                    XObject w = weights[b];
                    string bone = w.Str();
                    int n = w.Int();
                    int[] vs = new int[n]; float[] ws = new float[n];
                    for (int i = 0; i < n; i++) vs[i] = w.Int();
                    for (int i = 0; i < n; i++) ws[i] = w.Float();
                    Matrix offset = w.Matrix();
                    var v2 = new List<int>(); var w2 = new List<float>();
                    for (int i = 0; i < n; i++)
                        if (vs[i] < nPos && copies[vs[i]] != null)
                            foreach (int c in copies[vs[i]]) { v2.Add(c); w2.Add(ws[i]); }
                    skin.SetBoneName(b, bone);
                    skin.SetBoneOffsetMatrix(b, offset);
                    skin.SetBoneInfluence(b, v2.Count, v2.ToArray(), w2.ToArray());
                }
            }
            return new LoadedMesh { Mesh = mesh, Materials = materials.ToArray(), Skin = skin, Adjacency = MeshOps.Adjacency(mesh, 0f) };
        }

        static ExtendedMaterial ReadMaterial(XObject mo)
        {
            Material m = new Material();
            m.DiffuseColor = new ColorValue(mo.Float(), mo.Float(), mo.Float(), mo.Float());
            m.SpecularSharpness = mo.Float();
            m.SpecularColor = new ColorValue(mo.Float(), mo.Float(), mo.Float());
            m.EmissiveColor = new ColorValue(mo.Float(), mo.Float(), mo.Float());
            XObject tf = mo.Child("TextureFilename") ?? mo.Child("TextureFileName");
            return new ExtendedMaterial { Material3D = m, TextureFilename = tf != null && tf.Data.Count > 0 ? tf.Str() : null };
        }

        static void Put(byte[] d, int o, params float[] f) { System.Buffer.BlockCopy(f, 0, d, o, f.Length * 4); }

        static Dictionary<string, XObject> Named(List<XObject> top)
        {
            var d = new Dictionary<string, XObject>();
            foreach (XObject o in top) if (o.Type == "Material" && o.Name != null) d[o.Name] = o;
            return d;
        }

        static IEnumerable<XObject> AllMeshes(XObject o)
        {
            if (o.Type == "Mesh") yield return o;
            foreach (XObject c in o.Children) foreach (XObject m in AllMeshes(c)) yield return m;
        }

        /// <summary>Mesh.FromFile/FromStream: the file's first mesh (D3DX merges all meshes; the programs' files hold one).</summary>
        public static Mesh LoadMesh(List<XObject> top, MeshFlags options, Device device, out GraphicsStream adjacency, out ExtendedMaterial[] materials)
        {
            XObject xm = top.SelectMany(AllMeshes).FirstOrDefault();
            if (xm == null) throw new InvalidDataException(".x file holds no mesh");
            LoadedMesh lm = BuildMesh(xm, options, device, Named(top));
            adjacency = GraphicsStream.FromArray(lm.Adjacency);
            materials = lm.Materials;
            return lm.Mesh;
        }

        /// <summary>Mesh.LoadHierarchy*: frames and meshes through the program's AllocateHierarchy, animation sets into a controller.</summary>
        public static AnimationRootFrame LoadHierarchy(List<XObject> top, MeshFlags options, Device device, AllocateHierarchy alloc)
        {
            var named = Named(top);
            Frame root = null, last = null;
            foreach (XObject o in top)
            {
                Frame f = null;
                if (o.Type == "Frame") f = BuildFrame(o, options, device, alloc, named);
                else if (o.Type == "Mesh")
                {
                    f = alloc.CreateFrame(string.Empty);
                    f.MeshContainer = BuildContainer(o, options, device, alloc, named);
                }
                if (f == null) continue;
                if (root == null) root = f; else last.FrameSibling = f;
                last = f;
            }
            if (root == null) throw new InvalidDataException(".x file holds no frame");
            AnimationController controller = null;
            XObject ticks = top.FirstOrDefault(o => o.Type == "AnimTicksPerSecond");
            foreach (XObject o in top.Where(o => o.Type == "AnimationSet"))
            {
                if (controller == null) controller = new AnimationController();
                controller.RegisterAnimationSet(ReadAnimationSet(o, ticks != null && ticks.Data.Count > 0 ? ticks.Int() : 4800));
            }
            return new AnimationRootFrame(root, controller);
        }

        static Frame BuildFrame(XObject o, MeshFlags options, Device device, AllocateHierarchy alloc, Dictionary<string, XObject> named)
        {
            Frame f = alloc.CreateFrame(o.Name ?? string.Empty);
            MeshContainer lastContainer = null;
            foreach (XObject c in o.Children)
            {
                if (c.Type == "FrameTransformMatrix") f.TransformationMatrix = c.Matrix();
                else if (c.Type == "Frame") Frame.AppendChild(f, BuildFrame(c, options, device, alloc, named));
                else if (c.Type == "Mesh")
                {
                    MeshContainer mc = BuildContainer(c, options, device, alloc, named);
                    if (lastContainer == null) f.MeshContainer = mc; else lastContainer.NextContainer = mc;
                    lastContainer = mc;
                }
            }
            return f;
        }

        static MeshContainer BuildContainer(XObject o, MeshFlags options, Device device, AllocateHierarchy alloc, Dictionary<string, XObject> named)
        {
            LoadedMesh lm = BuildMesh(o, options, device, named);
            // Every container gets a new, empty EffectInstance, so no effect data from the file
            // reaches the allocator, whereas D3DX passes on the effect instances it reads with the
            // mesh.
            return alloc.CreateMeshContainer(o.Name ?? string.Empty, new MeshData { Mesh = lm.Mesh }, lm.Materials, new EffectInstance(),
                GraphicsStream.FromArray(lm.Adjacency), lm.Skin);
        }

        static KeyframedAnimationSet ReadAnimationSet(XObject o, int ticksPerSecond)
        {
            var set = new KeyframedAnimationSet(o.Name ?? string.Empty, ticksPerSecond, PlaybackType.Loop, 0, null);
            foreach (XObject a in o.Children.Where(c => c.Type == "Animation"))
            {
                string frame = a.References.FirstOrDefault() ?? a.Children.FirstOrDefault(c => c.Type == "Frame")?.Name ?? string.Empty;
                KeyVector3[] scale = new KeyVector3[0], trans = new KeyVector3[0];
                KeyQuaternion[] rot = new KeyQuaternion[0];
                foreach (XObject k in a.Children.Where(c => c.Type == "AnimationKey"))
                {
                    int type = k.Int(), n = k.Int();
                    // Only rotation (0), scale (1) and position (2) keys are read, and any other
                    // key type, such as matrix keys (4), is ignored, while D3DX also loads matrix
                    // keys.
                    if (type == 0)
                    {
                        rot = new KeyQuaternion[n];
                        for (int i = 0; i < n; i++)
                        {
                            rot[i].Time = k.Int(); k.Int();
                            float w = k.Float(), x = k.Float(), y = k.Float(), z = k.Float();
                            rot[i].Value = new Quaternion(x, y, z, w);
                        }
                    }
                    else if (type == 1 || type == 2)
                    {
                        KeyVector3[] keys = new KeyVector3[n];
                        for (int i = 0; i < n; i++) { keys[i].Time = k.Int(); k.Int(); keys[i].Value = new Vector3(k.Float(), k.Float(), k.Float()); }
                        if (type == 1) scale = keys; else trans = keys;
                    }
                }
                set.RegisterAnimationKeys(frame, scale, rot, trans);
            }
            return set;
        }

        // ---------------------------------------------------------------- writing

        static string F(float f) => f.ToString("G9", CultureInfo.InvariantCulture);   // round-trips every float
        static string Name(string n)
        {
            if (string.IsNullOrEmpty(n)) return string.Empty;
            return n.Any(c => char.IsWhiteSpace(c) || ";,{}\"<>".IndexOf(c) >= 0) ? "\"" + n.Replace("\"", "'") + "\"" : n;
        }

        static StreamWriter Writer(Stream s)
        {
            StreamWriter w = new StreamWriter(s, new UTF8Encoding(false), 4096, true) { NewLine = "\n" };
            w.WriteLine("xof 0303txt 0032");
            return w;
        }

        public static void SaveMesh(Stream s, Mesh mesh, ExtendedMaterial[] materials)
        {
            using (StreamWriter w = Writer(s)) WriteMesh(w, "", mesh, materials, null, "");
        }

        public static void SaveHierarchy(Stream s, Frame root, AnimationController controller)
        {
            using (StreamWriter w = Writer(s))
            {
                for (Frame f = root; f != null; f = f.FrameSibling) WriteFrame(w, f, "");
                if (controller != null && controller.sets.Count > 0)
                {
                    w.WriteLine("AnimTicksPerSecond {");
                    w.WriteLine(" " + (int)controller.sets[0].SourceTicksPerSecond + ";");
                    w.WriteLine("}");
                    foreach (KeyframedAnimationSet set in controller.sets) WriteAnimationSet(w, set);
                }
            }
        }

        static void WriteFrame(StreamWriter w, Frame f, string ind)
        {
            w.WriteLine(ind + "Frame " + Name(f.Name) + " {");
            Matrix m = f.TransformationMatrix;
            w.WriteLine(ind + " FrameTransformMatrix {");
            w.WriteLine(ind + "  " + string.Join(",", new[] { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 }.Select(F)) + ";;");
            w.WriteLine(ind + " }");
            for (MeshContainer mc = f.MeshContainer; mc != null; mc = mc.NextContainer)
                if (mc.MeshData.Mesh != null) WriteMesh(w, mc.Name, mc.MeshData.Mesh, mc.GetMaterials(), mc.SkinInformation, ind + " ");
            for (Frame c = f.FrameFirstChild; c != null; c = c.FrameSibling) WriteFrame(w, c, ind + " ");
            w.WriteLine(ind + "}");
        }

        static void WriteMesh(StreamWriter w, string name, Mesh mesh, ExtendedMaterial[] materials, SkinInformation skin, string ind)
        {
            VertexFormats fvf = mesh.VertexFormat;
            int n = mesh.NumberVertices, stride = VertexInfo.Stride(fvf), faces = mesh.NumberFaces;
            byte[] d = mesh.vb.Bytes.Data;
            int[] idx = mesh.Indices;
            float Fl(int o) => BitConverter.ToSingle(d, o);
            string faceList = string.Join(",\n", Enumerable.Range(0, faces).Select(f => ind + "  3;" + idx[f * 3] + "," + idx[f * 3 + 1] + "," + idx[f * 3 + 2] + ";")) + ";";

            w.WriteLine(ind + "Mesh " + Name(name) + " {");
            w.WriteLine(ind + " " + n + ";");
            w.WriteLine(string.Join(",\n", Enumerable.Range(0, n).Select(i => ind + "  " + F(Fl(i * stride)) + ";" + F(Fl(i * stride + 4)) + ";" + F(Fl(i * stride + 8)) + ";")) + ";");
            w.WriteLine(ind + " " + faces + ";");
            w.WriteLine(faceList);
            if (VertexInfo.Has(fvf, VertexFormats.Normal))
            {
                int no = VertexInfo.NormalOffset(fvf);
                w.WriteLine(ind + " MeshNormals {");
                w.WriteLine(ind + "  " + n + ";");
                w.WriteLine(string.Join(",\n", Enumerable.Range(0, n).Select(i => ind + "  " + F(Fl(i * stride + no)) + ";" + F(Fl(i * stride + no + 4)) + ";" + F(Fl(i * stride + no + 8)) + ";")) + ";");
                w.WriteLine(ind + "  " + faces + ";");
                w.WriteLine(faceList);
                w.WriteLine(ind + " }");
            }
            if (VertexInfo.TexCount(fvf) > 0)
            {
                int to = VertexInfo.TexOffset(fvf, 0);
                w.WriteLine(ind + " MeshTextureCoords {");
                w.WriteLine(ind + "  " + n + ";");
                w.WriteLine(string.Join(",\n", Enumerable.Range(0, n).Select(i => ind + "  " + F(Fl(i * stride + to)) + ";" + F(Fl(i * stride + to + 4)) + ";")) + ";");
                w.WriteLine(ind + " }");
            }
            if (VertexInfo.Has(fvf, VertexFormats.Diffuse))
            {
                int co = VertexInfo.DiffuseOffset(fvf);
                w.WriteLine(ind + " MeshVertexColors {");
                w.WriteLine(ind + "  " + n + ";");
                w.WriteLine(string.Join(",\n", Enumerable.Range(0, n).Select(i =>
                {
                    uint c = BitConverter.ToUInt32(d, i * stride + co);
                    return ind + "  " + i + ";" + F((c >> 16 & 255) / 255f) + ";" + F((c >> 8 & 255) / 255f) + ";" + F((c & 255) / 255f) + ";" + F((c >> 24) / 255f) + ";;";
                })) + ";");
                w.WriteLine(ind + " }");
            }
            if (materials != null && materials.Length > 0)
            {
                w.WriteLine(ind + " MeshMaterialList {");
                w.WriteLine(ind + "  " + materials.Length + ";");
                w.WriteLine(ind + "  " + faces + ";");
                w.WriteLine(ind + "  " + string.Join(",", mesh.attributes.Take(faces)) + ";");
                foreach (ExtendedMaterial em in materials)
                {
                    Material m = em.Material3D;
                    w.WriteLine(ind + "  Material {");
                    w.WriteLine(ind + "   " + F(m.DiffuseColor.Red) + ";" + F(m.DiffuseColor.Green) + ";" + F(m.DiffuseColor.Blue) + ";" + F(m.DiffuseColor.Alpha) + ";;");
                    w.WriteLine(ind + "   " + F(m.SpecularSharpness) + ";");
                    w.WriteLine(ind + "   " + F(m.SpecularColor.Red) + ";" + F(m.SpecularColor.Green) + ";" + F(m.SpecularColor.Blue) + ";;");
                    w.WriteLine(ind + "   " + F(m.EmissiveColor.Red) + ";" + F(m.EmissiveColor.Green) + ";" + F(m.EmissiveColor.Blue) + ";;");
                    if (!string.IsNullOrEmpty(em.TextureFilename))
                        w.WriteLine(ind + "   TextureFilename { \"" + em.TextureFilename.Replace("\"", "'").Replace("\\", "\\\\") + "\"; }");
                    w.WriteLine(ind + "  }");
                }
                w.WriteLine(ind + " }");
            }
            if (skin != null)
            {
                w.WriteLine(ind + " XSkinMeshHeader {");
                List<int>[] vb = Skinning.VertexBones(skin);
                int maxV = vb.Length == 0 ? 0 : vb.Max(l => l.Count);
                int maxF = 0;
                for (int f = 0; f < faces; f++)
                    maxF = Math.Max(maxF, vb[idx[f * 3]].Union(vb[idx[f * 3 + 1]]).Union(vb[idx[f * 3 + 2]]).Count());
                w.WriteLine(ind + "  " + maxV + ";" + maxF + ";" + skin.NumberBones + ";");
                w.WriteLine(ind + " }");
                for (int b = 0; b < skin.NumberBones; b++)
                {
                    int[] vs = skin.influenceVertices[b]; float[] ws = skin.influenceWeights[b];
                    Matrix m = skin.offsets[b];
                    w.WriteLine(ind + " SkinWeights {");
                    w.WriteLine(ind + "  \"" + (skin.names[b] ?? string.Empty) + "\";");
                    w.WriteLine(ind + "  " + vs.Length + ";");
                    if (vs.Length > 0)
                    {
                        w.WriteLine(ind + "  " + string.Join(",", vs) + ";");
                        w.WriteLine(ind + "  " + string.Join(",", ws.Select(F)) + ";");
                    }
                    w.WriteLine(ind + "  " + string.Join(",", new[] { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 }.Select(F)) + ";;");
                    w.WriteLine(ind + " }");
                }
            }
            w.WriteLine(ind + "}");
        }

        static void WriteAnimationSet(StreamWriter w, KeyframedAnimationSet set)
        {
            w.WriteLine("AnimationSet " + Name(set.Name) + " {");
            foreach (var a in set.animations)
            {
                w.WriteLine(" Animation {");
                w.WriteLine("  { " + Name(a.frame) + " }");
                if (a.r.Length > 0) WriteKeys(w, 0, a.r.Select(k => ((int)k.Time, new[] { k.Value.W, k.Value.X, k.Value.Y, k.Value.Z }, 0)).ToList());
                if (a.s.Length > 0) WriteKeys(w, 1, a.s.Select(k => ((int)k.Time, new[] { k.Value.X, k.Value.Y, k.Value.Z }, 0)).ToList());
                if (a.t.Length > 0) WriteKeys(w, 2, a.t.Select(k => ((int)k.Time, new[] { k.Value.X, k.Value.Y, k.Value.Z }, 0)).ToList());
                w.WriteLine(" }");
            }
            w.WriteLine("}");
        }

        static void WriteKeys(StreamWriter w, int type, List<(int time, float[] v, int unused)> keys)
        {
            w.WriteLine("  AnimationKey {");
            w.WriteLine("   " + type + ";");
            w.WriteLine("   " + keys.Count + ";");
            w.WriteLine(string.Join(",\n", keys.Select(k => "   " + k.time + ";" + k.v.Length + ";" + string.Join(",", k.v.Select(F)) + ";;")) + ";");
            w.WriteLine("  }");
        }
    }
}
