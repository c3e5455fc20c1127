/*
 * Reads the triangle and skeleton blocks of an SMD text model and turns them into engine
 * components and poses. Triangles.Read collects the lines of each triangle and, on "end", calls
 * BuildMesh. BuildMesh groups triangles into one Mesh per bone index of their first vertex,
 * normalizes each vertex's skin weights, shares materials by name, and records which bones skin
 * each mesh. Mesh.BuildComponent then builds a BaseComponent with geometry, UVs, normals,
 * materials, frames and offset matrices. Skeletons stores timed keyframes of bone matrices and
 * GetPose blends two of them. SMDImportFormDerived lets the user add SMD animation files whose
 * bone hierarchy matches the loaded model, each with a length to scale it to.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows.Forms;
using System.IO;

using Microsoft.DirectX;

using LanlaNor.FileManager;

namespace LanlaNor.AnimationDesign
{
    // This class is to handle importing and exporting between SMD and OBJ file formats.
    public partial class ModelFormatConverter
    {
        private partial class Object_SMD
        {
            partial class Mesh
            {
                /// <summary>
                /// Needs frame to be set and obj_SMD.boneIndex_frame_table to hold a frame for
                /// every bone in skinBones before it is called. Any exception is caught, so the
                /// caller gets component as null if it fails before the component is created, or as
                /// far as it got if it fails later.
                /// </summary>
                public void BuildComponent(BaseCharacterHolder characterHolder, BaseGraphicWindow graphicWindow, ArrayList existingMaterialNames, ArrayList existingFileNames, out BaseComponent component)
                {
                    component = null;

                    try
                    {
                        // Undo frame transformation
                        // This is important when we export mesh and frame later.
                        foreach (Triangle t in triagles)
                        {
                            foreach (Vertex v in t.verts)
                            {
                                // The inverse of the frame's combined transform moves positions
                                // out of SMD model space into the frame's local space. Example:
                                // with a frame translation of (0,10,0), a vertex at (1,10,0)
                                // becomes (1,0,0). Normals use TransformNormal, which ignores
                                // translation, and are renormalized because the inverse may scale
                                // them.
                                v.vPos = Vector3.TransformCoordinate(v.vPos, Matrix.Invert(frame.CombinedTransformationMatrix));
                                v.vNormal = My3DUtil.NormalizeVector3(Vector3.TransformNormal(v.vNormal, Matrix.Invert(frame.CombinedTransformationMatrix)));
                            }
                        }

                        // Component.
                        component = new BaseComponent();
                        // The component is tied to its holder and takes over this mesh's frame,
                        // which gets a newly created mesh container.
                        component.characterHolder = characterHolder;

                        // Frame.
                        component.frame = frame;
                        component.frame.MeshContainer = (Microsoft.DirectX.Direct3D.MeshContainer)BaseCharacterHolder.CreateNewMeshContainer(true, graphicWindow);

                        // Name.
                        component.Name = name;

                        // Geometry.
                        Vector3[] vs = new Vector3[3 * triagles.Count];
                        // No vertex is shared between triangles: triangle i owns the three slots
                        // 3i, 3i+1 and 3i+2, so triangle 2 uses 6, 7 and 8. Both later loops read
                        // component.vertices[3*i+j], so they rely on the vertices keeping this
                        // order.
                        ArrayList polys = new ArrayList();
                        for (int i = 0; i < triagles.Count; i++)
                        {
                            Triangle t = (Triangle)triagles[i];
                            vs[3 * i] = t.verts[0].vPos;
                            vs[3 * i + 1] = t.verts[1].vPos;
                            vs[3 * i + 2] = t.verts[2].vPos;

                            polys.Add(new int[]{3 * i, 3 * i + 1, 3 * i + 2});
                        }

                        ArrayList[] attachingGroupIndicesOfVertex;
                        int[] smoothGroupIndexByPolyIndex;
                        // No normals are passed here; the SMD normals are written into the smooth
                        // groups in the loop below.
                        BaseComponent.ConstructComponentGeometryContent_OBJ(component, vs, null, polys, out attachingGroupIndicesOfVertex,  out smoothGroupIndexByPolyIndex);
                        foreach (BaseVertex v in component.vertices)
                        {
                            BaseVertex.AssignAttachingSmoothGroup(v);
                        }

                        // Setups.
                        for (int i = 0; i < triagles.Count; i++)
                        {
                            Triangle t = (Triangle)triagles[i];
                            for (int j = 0; j < 3; j++)
                            {
                                // Every attaching group of the vertex gets the SMD texture
                                // coordinate, and every smooth group gets the SMD normal.
                                BaseVertex v = (BaseVertex)component.vertices[3 * i + j];
                                Vertex smdVertex = t.verts[j];
                                foreach (VertexAttachingGroup vag in v.attachingGroups)
                                {
                                    vag.u = smdVertex.u;
                                    vag.v = smdVertex.v;
                                }
                                foreach (VertexSmoothGroup vsg in v.smoothGroups)
                                {
                                    vsg.normal = smdVertex.vNormal;
                                }
                            }
                            ((BasePolygon)component.polys[i]).skinMaterial = t.skinMaterial;
                        }
                        // Set once the SMD normals have been copied into the smooth groups.
                        component.normalsModified = true;

                        // Skin weights.
                        if (skinBones != null && skinBones.Count > 0)
                        {
                            FrameDerived[] frames = new FrameDerived[skinBones.Count];
                            Hashtable boneIndexTable = new Hashtable();
                            for (int i = 0; i < frames.Length; i++)
                            {
                                // boneIndexTable maps an SMD bone index to its slot in frames.
                                // Example: skinBones [2,5,9] gives {2:0, 5:1, 9:2}. A bone with no
                                // frame throws, and the catch below ends the build.
                                frames[i] = (FrameDerived)obj_SMD.boneIndex_frame_table[(int)skinBones[i]];
                                if (frames[i] == null)
                                {
                                    throw new Exception();
                                }
                                boneIndexTable[(int)skinBones[i]] = i;
                            }
                            Matrix[] offsetMatrices = new Matrix[frames.Length];
                            for (int i = 0; i < frames.Length; i++)
                            {
                                // The vertices now sit in the mesh frame's local space. In the
                                // row-vector order Direct3D uses, multiplying by the mesh frame's
                                // combined matrix takes them to model space, and the inverse of
                                // the bone's combined matrix takes them on into that bone's space.
                                offsetMatrices[i] = frame.CombinedTransformationMatrix * Matrix.Invert(frames[i].CombinedTransformationMatrix);
                            }

                            // Set vertex skin weights.
                            for (int i = 0; i < triagles.Count; i++)
                            {
                                Triangle t = (Triangle)triagles[i];
                                for (int j = 0; j < 3; j++)
                                {
                                    BaseVertex v = (BaseVertex)component.vertices[3 * i + j];
                                    Vertex smdVertex = t.verts[j];

                                    ArrayList indices = new ArrayList();
                                    ArrayList weights = new ArrayList();
                                    if (smdVertex.vertexSkinWeights != null && smdVertex.vertexSkinWeights.Count > 0)
                                    {
                                        for (int k = 0; k < smdVertex.vertexSkinWeights.Count; k++)
                                        {
                                            VertexSkinWeight vsw = (VertexSkinWeight)smdVertex.vertexSkinWeights[k];
                                            // BuildMesh built skinBones from these same weights,
                                            // so every boneIndex here has an entry in
                                            // boneIndexTable.
                                            indices.Add((int)boneIndexTable[vsw.boneIndex]);
                                            weights.Add(vsw.weight);
                                        }
                                    }
                                    // A vertex with no weights still gets the call, with empty
                                    // lists.
                                    BaseVertex.ApplySkinWeight(v, indices, weights);
                                }
                            }
                            component.SetFrames(frames);
                            component.SetOffsetMatrices(offsetMatrices);
                        }
                        else
                        {
                            component.SetFrames(null);
                            component.SetOffsetMatrices(null);
                        }

                        // The SMD data for this mesh is consumed here, so a second call would see
                        // no triangles. The clearing happens only when the build succeeds.
                        triagles.Clear();
                        if (skinBones != null)
                        {
                            skinBones.Clear();
                        }
                    }
                    catch (Exception e)
                    {
                        // Errors are shown only when debugging is on; otherwise they are dropped
                        // silently.
                        if (AbstractGraphicWindow.DebugingStatic)
                        {
                            MessageBox.Show(e.ToString());
                        }
                    }
                }
            }
            /// <summary>
            /// Holds the triangles of one "triangles" block until BuildMesh hands them out to
            /// meshes.
            /// </summary>
            class Triangles
            {
                Object_SMD obj_SMD;
                ArrayList triagles = new ArrayList();

                public Triangles(Object_SMD obj_SMD)
                {
                    this.obj_SMD = obj_SMD;
                }
                /// <summary>
                /// Lines come in groups of four: a material line and then three vertex lines.
                /// wordsVert1 holds the material line, and the fourth line arrives as words, which
                /// completes the Triangle and empties the slots. On "end", a partly filled group is
                /// dropped. If the stream ends before "end", an exception is thrown. Lines for
                /// which GetWords returns null are skipped.
                /// </summary>
                public void Read(StreamReader sr)
                {
                    string[] wordsVert1 = null;
                    string[] wordsVert2 = null;
                    string[] wordsVert3 = null;
                    while (true)
                    {
                        char[] ca = ReadLine(sr);
                        if (ca == null)
                        {
                            break;
                        }
                        string[] words = GetWords(ca);

                        if (words != null)
                        {
                            if (words[0] == "end")
                            {
                                BuildMesh();
                                return;
                            }
                            else
                            {
                                if (wordsVert1 == null)
                                {
                                    wordsVert1 = words;
                                }
                                else if (wordsVert2 == null)
                                {
                                    wordsVert2 = words;
                                }
                                else if (wordsVert3 == null)
                                {
                                    wordsVert3 = words;
                                }
                                else
                                {
                                    triagles.Add(new Triangle(wordsVert1, wordsVert2, wordsVert3, words));
                                    wordsVert1 = null;
                                    wordsVert2 = null;
                                    wordsVert3 = null;
                                }
                            }
                        }
                    }
                    throw new Exception();
                }
                /// <summary>
                /// The meshes table is keyed by boxed bone index, and the materials table by
                /// material name. Both live only for this call, but new meshes and materials are
                /// also added to obj_SMD's lists.
                /// </summary>
                void BuildMesh()
                {
                    Hashtable meshes = new Hashtable();
                    Hashtable materials = new Hashtable();
                    ArrayList fileNames = new ArrayList();

                    foreach (Triangle t in triagles)
                    {
                        // A triangle joins the mesh of the bone index taken from its first vertex.
                        // The first triangle for a bone creates that mesh.
                        Mesh mesh = (Mesh)meshes[t.boneIndex];
                        if (mesh == null)
                        {
                            mesh = new Mesh(obj_SMD, t.boneIndex);
                            meshes[t.boneIndex] = mesh;
                            obj_SMD.meshes.Add(mesh);
                        }
                        mesh.triagles.Add(t);

                        foreach (Vertex v in t.verts)
                        {
                            // Weight that the explicit links leave over goes to the vertex's
                            // parent bone when it exceeds 0.001. Example: links of 0.3 to bone 4
                            // and 0.5 to bone 7 on a vertex with parent bone 2 add 0.2 for bone 2.
                            // If the links already add up to 1, nothing is added.
                            float weightA = 0;
                            foreach (VertexSkinWeight vsw in v.vertexSkinWeights)
                            {
                                weightA += vsw.weight;
                            }
                            float weightB = 1 - weightA;
                            if (weightB > 0.001)
                            {
                                VertexSkinWeight vswB = new VertexSkinWeight();
                                vswB.boneIndex = v.boneIndex;
                                vswB.weight = weightB;
                                v.vertexSkinWeights.Add(vswB);
                            }
                            // The list is sorted by weight with the heaviest first, using
                            // VertexSkinWeightSortClass.
                            v.vertexSkinWeights.Sort(new VertexSkinWeightSortClass());
                            // The copy holds all entries, and they are the same objects as in
                            // v.vertexSkinWeights, so the scaling below changes the vertex's own
                            // weights.
                            ArrayList tempVertexSkinWeightList = new ArrayList();
                            int i=0;
                            for (; i < v.vertexSkinWeights.Count; i++)
                            {
                                tempVertexSkinWeightList.Add(v.vertexSkinWeights[i]);
                            }
                            float weightSum = 0;
                            foreach (VertexSkinWeight vsw in tempVertexSkinWeightList)
                            {
                                weightSum += vsw.weight;
                            }

                            bool allValue = true;
                            // Each weight is divided by the sum so they add up to 1, so 0.6 and
                            // 0.6 become 0.5 each. A zero sum gives NaN, and that stops the loop
                            // early.
                            for(i = 0; i < tempVertexSkinWeightList.Count; i++)
                            {
                                ((VertexSkinWeight)tempVertexSkinWeightList[i]).weight /= (float)weightSum;
                                if(float.IsInfinity(((VertexSkinWeight)tempVertexSkinWeightList[i]).weight)
                                    || float.IsNaN(((VertexSkinWeight)tempVertexSkinWeightList[i]).weight))
                                {
                                    allValue = false;
                                    break;
                                }
                            }
                            if(!allValue)
                            {
                                // If any weight turned NaN or infinite, every entry gets an equal
                                // share. Three entries each get 1/3.
                                for(i = 0; i < tempVertexSkinWeightList.Count; i++)
                                {
                                    ((VertexSkinWeight)tempVertexSkinWeightList[i]).weight = 1F / tempVertexSkinWeightList.Count;
                                }
                            }
                            weightSum = 0;
                            foreach (VertexSkinWeight vsw in tempVertexSkinWeightList)
                            {
                                weightSum += vsw.weight;
                            }
                            // If rounding still leaves the sum more than 0.0001 away from 1, the
                            // weights fall back to equal shares again.
                            if(System.Math.Abs(1 - weightSum) > 0.0001)
                            {
                                for(i = 0; i < tempVertexSkinWeightList.Count; i++)
                                {
                                    ((VertexSkinWeight)tempVertexSkinWeightList[i]).weight = 1F / tempVertexSkinWeightList.Count;
                                }
                            }
                        }

                        // Triangles with the same material name share one SkinMaterial. New
                        // materials are named in order of creation, "mtr_0", "mtr_1" and so on,
                        // and get a white diffuse and gray ambient colour.
                        SkinMaterial skinMaterial = (SkinMaterial)materials[t.material];
                        if(skinMaterial == null)
                        {
                            skinMaterial = new SkinMaterial("mtr_" + materials.Keys.Count);
                            Microsoft.DirectX.Direct3D.Material material = new Microsoft.DirectX.Direct3D.Material();
                            material.Diffuse = System.Drawing.Color.White;
                            material.Ambient = System.Drawing.Color.Gray;
                            skinMaterial.material = material;
                            skinMaterial.fileNameOnSource = t.material;
                            if (t.material != null)
                            {
                                // The texture is looked up from the material name relative to the
                                // SMD file path. fileNames is shared by all materials created in
                                // this call.
                                ModelFormatConverter.ImportTexture(obj_SMD.filePath, t.material, skinMaterial, fileNames, obj_SMD.graphicWindow);
                                materials[t.material] = skinMaterial;
                                obj_SMD.materials.Add(skinMaterial);
                                t.skinMaterial = skinMaterial;
                            }
                        }
                        else
                        {
                            t.skinMaterial = skinMaterial;
                        }
                    }
                    // The block's own list is emptied, because its triangles now belong to the
                    // meshes.
                    triagles.Clear();

                    // This runs for every mesh in obj_SMD.meshes, including meshes added by
                    // earlier blocks.
                    foreach (Mesh m in obj_SMD.meshes)
                    {
                        // Each flag is indexed by bone index, so bone indices have to fall between
                        // 0 and 9999. Scanning the flags in order makes skinBones an ascending
                        // list of distinct bones.
                        bool[] existing = new bool[10000];
                        for (int i = 0; i < existing.Length; i++)
                        {
                            existing[i] = false;
                        }
                        foreach (Triangle t in m.triagles)
                        {
                            foreach (Vertex v in t.verts)
                            {
                                foreach (VertexSkinWeight vsw in v.vertexSkinWeights)
                                {
                                    existing[vsw.boneIndex] = true;
                                }
                            }
                        }
                        ArrayList skinBones = new ArrayList();
                        for (int i = 0; i < existing.Length; i++)
                        {
                            if (existing[i])
                            {
                                skinBones.Add(i);
                            }
                        }
                        m.skinBones = skinBones;
                        // A mesh weighted only to its own bone is treated as rigid. Example: if
                        // mesh bone 3 has every weight on bone 3, skinBones becomes null.
                        if (skinBones.Count == 1 && (int)skinBones[0] == m.boneIndex)
                        {
                            m.skinBones = null;
                        }
                    }
                }
            }
            /// <summary>
            /// One SMD triangle: the material name from its first line and three vertices. Its bone
            /// index comes from the first vertex and decides which mesh the triangle joins.
            /// </summary>
            class Triangle
            {
                public string material;
                public SkinMaterial skinMaterial;
                public int boneIndex;
                public Vertex[] verts = new Vertex[3];
                public Triangle(string[] words0, string[] words1, string[] words2, string[] words3)
                {
                    material = words0[0];
                    verts[0] = new Vertex(words1);
                    verts[1] = new Vertex(words2);
                    verts[2] = new Vertex(words3);
                    boneIndex = verts[0].boneIndex;
                }
            }
            /// <summary>
            /// One link from a vertex to a bone, with a weight that BuildMesh later normalizes.
            /// </summary>
            class VertexSkinWeight
            {
                public int boneIndex;
                public float weight;

                public VertexSkinWeight()
                {
                }

                /// <summary>
                /// The bone index is parsed with the current culture and the weight with the
                /// invariant culture. A negative weight is stored as its absolute value.
                /// </summary>
                public VertexSkinWeight(string word1, string word2)
                {
                    boneIndex = int.Parse(word1);
                    weight = System.Math.Abs(float.Parse(word2, CultureInfo.InvariantCulture)); //Weight being Abs has already seen. --Nov 15 2008.
                }
            }

            /// <summary>
            /// Orders weights from heaviest to lightest. Equal weights, or a null on either side,
            /// compare as equal.
            /// </summary>
            class VertexSkinWeightSortClass : IComparer
            {
                public int Compare(object left, object right)
                {
                    VertexSkinWeight a = (VertexSkinWeight)left;
                    VertexSkinWeight b = (VertexSkinWeight)right;
                    if(a != null && b != null)
                    {
                        if((double)a.weight == (double)b.weight)
                        {
                            return 0;
                        }
                        else if((double)a.weight > (double)b.weight)
                        {
                            return -1;
                        }
                        else
                        {
                            return 1;
                        }
                    }
                    return 0;
                }
            }
            /// <summary>
            /// The keyframes of one "skeleton" block, kept in file order. timeLength is the last
            /// keyframe's time minus the first one's. It stays 0 when there are fewer than two
            /// keyframes and is negative if times go down; the import form rejects negative values.
            /// </summary>
            class Skeletons
            {
                Object_SMD obj_SMD;
                ArrayList skeletons = new ArrayList();
                public int NumSkeletons
                {
                    get
                    {
                        return skeletons.Count;
                    }
                }

                public int timeLength;

                public Skeletons(Object_SMD obj_SMD)
                {
                    this.obj_SMD = obj_SMD;
                }
                /// <summary>
                /// A "time N" line closes the current keyframe and starts a new one. Bone lines
                /// after it belong to that keyframe, and lines before the first "time" are ignored.
                /// "end" stores the last keyframe and sets timeLength. If the stream ends first, an
                /// exception is thrown.
                /// </summary>
                public void Read(StreamReader sr)
                {
                    Skeleton skeleton = null;
                    while (true)
                    {
                        char[] ca = ReadLine(sr);
                        if (ca == null)
                        {
                            break;
                        }
                        string[] words = GetWords(ca);

                        if (words != null)
                        {
                            if (words[0] == "end")
                            {
                                if (skeleton != null)
                                {
                                    skeletons.Add(skeleton);
                                }
                                if (skeletons.Count > 1)
                                {
                                    timeLength = ((Skeleton)skeletons[skeletons.Count - 1]).time - ((Skeleton)skeletons[0]).time;
                                }
                                return;
                            }
                            else if (words[0] == "time")
                            {
                                if (skeleton != null)
                                {
                                    skeletons.Add(skeleton);
                                }
                                skeleton = new Skeleton(int.Parse(words[1]));
                            }
                            else if (skeleton != null)
                            {
                                skeleton.AddBoneMatrix(words);
                            }
                        }
                    }
                    throw new Exception();
                }
                /// <summary>
                /// Needs an exact time match. Returns null when no keyframe has that time or when
                /// that keyframe lacks the bone.
                /// </summary>
                public ReferenceMatrix GetBoneMatrix(int time, int boneIndex)
                {
                    foreach (Skeleton s in skeletons)
                    {
                        if (s.time == time)
                        {
                            return s.GetBoneMatrix(boneIndex);
                        }
                    }
                    return null;
                }
                public ReferenceMatrix GetBoneMatrixTest(int time, int boneIndex)
                {
                    foreach (Skeleton s in skeletons)
                    {
                        if (s.time == time)
                        {
                            return s.GetBoneMatrixTest(boneIndex);
                        }
                    }
                    return null;
                }
                /// <summary>
                /// Returns a Hashtable from bone index to a blended Matrix. At least one keyframe
                /// must exist, because the first line reads skeletons[0].
                /// </summary>
                public Hashtable GetPose(float animationPosition)
                {
                    // The position is relative to the first keyframe. Example: with keyframes at
                    // times 10, 20 and 30, a position of 5 becomes 15.
                    animationPosition += ((Skeleton)skeletons[0]).time;

                    Skeleton former = null;
                    Skeleton latter = null;
                    for (int i = 0; i < skeletons.Count; i++)
                    {
                        Skeleton s = (Skeleton)skeletons[i];
                        // The first keyframe at or after the position is the latter one, and the
                        // one before it is the former. In the example, latter is 20, former is 10
                        // and t is 0.5. A position at or before the first keyframe uses that
                        // keyframe for both, and a position past the end uses the last keyframe
                        // for both.
                        if (s.time >= animationPosition)
                        {
                            latter = s;
                            if (i > 0)
                            {
                                former = (Skeleton)skeletons[i - 1];
                                break;
                            }
                            else
                            {
                                former = latter;
                                break;
                            }
                        }
                    }
                    if (latter == null)
                    {
                        former = latter = (Skeleton)skeletons[skeletons.Count - 1];
                    }
                    float t = 0;
                    if (former != latter)
                    {
                        t = (animationPosition - former.time) / (latter.time - former.time);
                        // Two keyframes with the same time make the division NaN or infinite; t
                        // then falls back to 0 and is clamped to the range 0 to 1.
                        if (float.IsInfinity(t) || float.IsNaN(t))
                        {
                            t = 0;
                        }
                        t = System.Math.Max(0, t);
                        t = System.Math.Min(1, t);
                    }

                    Hashtable ht = new Hashtable();
                    // Bones in the former keyframe are blended with the same bone in the latter
                    // one. If the latter keyframe lacks a bone, the former matrix is used
                    // unchanged.
                    foreach (BoneMatrix bm1 in former.boneMatrices)
                    {
                        Matrix m1 = bm1.GetBoneMatrix();
                        ReferenceMatrix m2 = null;
                        foreach (BoneMatrix bm2 in latter.boneMatrices)
                        {
                            if (bm2.boneIndex == bm1.boneIndex)
                            {
                                m2 = new ReferenceMatrix(bm2.GetBoneMatrix());
                                break;
                            }
                        }
                        if (m2 == null)
                        {
                            ht[bm1.boneIndex] = m1;
                        }
                        else
                        {
                            Matrix mp = My3DUtil.InterpulateBetween2Matrices(m1, m2.matrix, t, false);
                            ht[bm1.boneIndex] = mp;
                        }
                    }
                    // Bones missing from the former keyframe are filled from the first keyframe. A
                    // bone found only in the latter keyframe is left out.
                    foreach (BoneMatrix bm in ((Skeleton)skeletons[0]).boneMatrices)
                    {
                        if (ht[bm.boneIndex] == null)
                        {
                            ht[bm.boneIndex] = bm.GetBoneMatrix();
                        }
                    }
                    return ht;
                }
                /// <summary>
                /// One keyframe: its time and the bone entries read under it.
                /// </summary>
                class Skeleton
                {
                    public int time;
                    public ArrayList boneMatrices = new ArrayList();
                    public Skeleton(int time)
                    {
                        this.time = time;
                    }
                    public void AddBoneMatrix(string[] words)
                    {
                        boneMatrices.Add(new BoneMatrix(words));
                    }
                    public ReferenceMatrix GetBoneMatrix(int boneIndex)
                    {
                        foreach (BoneMatrix bm in boneMatrices)
                        {
                            if (bm.boneIndex == boneIndex)
                            {
                                return new ReferenceMatrix(bm.GetBoneMatrix());
                            }
                        }
                        return null;
                    }
                    public ReferenceMatrix GetBoneMatrixTest(int boneIndex)
                    {
                        foreach (BoneMatrix bm in boneMatrices)
                        {
                            if (bm.boneIndex == boneIndex)
                            {
                                return new ReferenceMatrix(bm.GetBoneMatrixTest());
                            }
                        }
                        return null;
                    }
                }
            }
            /// <summary>
            /// One bone's position and X, Y and Z rotation angles on a skeleton line.
            /// </summary>
            class BoneMatrix
            {
                public int boneIndex;
                public Vector3 vPosition;
                public float xAngle, yAngle, zAngle;

                public BoneMatrix(int boneIndex)
                {
                    this.boneIndex = boneIndex;
                }
                /// <summary>
                /// A skeleton line: bone index, position x y z, then rotation x y z in radians.
                /// </summary>
                public BoneMatrix(string[] words)
                {
                    boneIndex = int.Parse(words[0]);
                    vPosition = new Vector3(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture), float.Parse(words[3], CultureInfo.InvariantCulture));
                    xAngle = float.Parse(words[4], CultureInfo.InvariantCulture);
                    yAngle = float.Parse(words[5], CultureInfo.InvariantCulture);
                    zAngle = float.Parse(words[6], CultureInfo.InvariantCulture);
                }
                public Matrix GetBoneMatrix()
                {
                    // In Direct3D's row-vector order, a point is rotated about X, then Y, then Z,
                    // and then translated.
                    Matrix m = Matrix.RotationX(xAngle) * Matrix.RotationY(yAngle) * Matrix.RotationZ(zAngle) * Matrix.Translation(vPosition);
                    return m;
                }
                public Matrix GetBoneMatrixTest()
                {
                    // Builds exactly the same product as GetBoneMatrix.
                    Matrix m = Matrix.RotationX(xAngle) * Matrix.RotationY(yAngle) * Matrix.RotationZ(zAngle) * Matrix.Translation(vPosition);
                    return m;
                }
            }
            class Vertex
            {
                public int boneIndex;
                public Vector3 vPos;
                public Vector3 vNormal;
                public float u, v;
                public ArrayList vertexSkinWeights;
                /// <summary>
                /// A triangle vertex line: parent bone, position, normal, u v, then optionally the number of
                /// links and that many bone and weight pairs. V is flipped, as the exporter flips it.
                /// </summary>
                public Vertex(string[] words)
                {
                    boneIndex = int.Parse(words[0]);
                    vPos = new Vector3(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture), float.Parse(words[3], CultureInfo.InvariantCulture));
                    vNormal = new Vector3(float.Parse(words[4], CultureInfo.InvariantCulture), float.Parse(words[5], CultureInfo.InvariantCulture), float.Parse(words[6], CultureInfo.InvariantCulture));
                    u = float.Parse(words[7], CultureInfo.InvariantCulture);
                    // The V coordinate is stored as 1 minus the value in the file.
                    v = 1 - float.Parse(words[8], CultureInfo.InvariantCulture);
                    vertexSkinWeights = new ArrayList();
                    if (words.Length > 9)
                    {
                        int links = int.Parse(words[9]);
                        // The loop stops at whichever comes first, the stated link count or the
                        // end of the line. Example: links 2 with 12 words reads words 10 and 11,
                        // then stops because word 13 does not exist.
                        for (int i = 0; i < links && 11 + 2 * i < words.Length; i++)
                        {
                            vertexSkinWeights.Add(new VertexSkinWeight(words[10 + 2 * i], words[11 + 2 * i]));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One animation file chosen in the import form, with the length it should be scaled to.
        /// </summary>
        class SMDAnimationImportInfo
        {
            public string fileName;
            public int scaleToLength;

            public SMDAnimationImportInfo(string fileName, int scaleToLength)
            {
                this.fileName = fileName;
                this.scaleToLength = scaleToLength;
            }
        }

        class SMDImportFormDerived : SMDImportForm
        {
            Object_SMD object_SMD;

            /// <summary>
            /// Combo index 0, 1 and 2 give X, Y and Z up. Anything else, such as -1 when nothing is
            /// selected, gives Y up.
            /// </summary>
            public UpAxisType UpAxisType
            {
                get
                {
                    if (cmbxUpAxis.SelectedIndex == 0)
                    {
                        return UpAxisType.X_UP;
                    }
                    else if (cmbxUpAxis.SelectedIndex == 1)
                    {
                        return UpAxisType.Y_UP;
                    }
                    else if (cmbxUpAxis.SelectedIndex == 2)
                    {
                        return UpAxisType.Z_UP;
                    }
                    return UpAxisType.Y_UP;
                }
            }

            /// <summary>
            /// Kept parallel to listViewAni.Items, so entry i describes row i. Adding and removing
            /// keep both in step, and the length handlers look entries up by row index.
            /// </summary>
            public ArrayList animationImportInfos = new ArrayList();

            public SMDImportFormDerived(Object_SMD object_SMD, BaseGraphicWindow graphicWindow, FrontOperationForm parentForm)
                : base(graphicWindow, parentForm)
            {
                this.object_SMD = object_SMD;
                this.btnImportAnimation.Click += new EventHandler(btnImportAnimation_Click);
                this.btnRemove.Click += new EventHandler(btnRemove_Click);
            }

            void btnImportAnimation_Click(object sender, EventArgs e)
            {
                // Both cursors are saved here and restored at the end, whatever the dialog result.
                Cursor oldCursor = this.Cursor;
                Cursor oldCursorWindow = graphicWindow.mainForm.Cursor;

                MyOpenFileDialog dlg = new MyOpenFileDialog(graphicWindow, null, true, Application.StartupPath + "\\Media", "smd files (*.smd)|*.smd", 0, true, false);
                DialogResult dr = dlg.ShowDialog();
                if (dr == System.Windows.Forms.DialogResult.OK)
                {
                    this.Cursor=Cursors.WaitCursor;
                    graphicWindow.mainForm.Cursor = Cursors.WaitCursor;

                    RefreshScene();

                    if (dlg.FileNames != null && dlg.FileNames.Length > 0)
                    {
                        foreach (string filePath in dlg.FileNames)
                        {
                            //Do not allow duplicate animation from the same path by chance.
                            bool existing = false;
                            foreach (SMDAnimationImportInfo ii in animationImportInfos)
                            {
                                if (ii.fileName == filePath)
                                {
                                    existing = true;
                                    break;
                                }
                            }

                            if (existing == false)
                            {
                                try
                                {
                                    // Each file is read in full into its own Object_SMD. An
                                    // exception while reading it skips only that file.
                                    Object_SMD smd = new Object_SMD(filePath, graphicWindow);
                                    smd.Read(true);

                                    int[] hls = object_SMD.HierarchList;
                                    int[] itemhls = smd.HierarchList;
                                    int[] hlps = object_SMD.HierarchListParent;
                                    int[] itemhlps = smd.HierarchListParent;
                                    // An animation is accepted only if its hierarchy list and
                                    // parent list match the loaded model's element by element,
                                    // meaning the same bones in the same order with the same
                                    // parents.
                                    if (hls != null && itemhls != null && hls.Length == itemhls.Length
                                        && hlps != null && itemhlps != null && hlps.Length == itemhlps.Length)
                                    {
                                        bool canbeimported = itemhls != null && hls.Length == itemhls.Length;
                                        if (canbeimported)
                                        {
                                            for (int i = 0; i < hls.Length; i++)
                                            {
                                                if (hls[i] != itemhls[i])
                                                {
                                                    canbeimported = false;
                                                    break;
                                                }
                                            }
                                            if (canbeimported)
                                            {
                                                for (int i = 0; i < hlps.Length; i++)
                                                {
                                                    if (hlps[i] != itemhlps[i])
                                                    {
                                                        canbeimported = false;
                                                        break;
                                                    }
                                                }
                                            }
                                        }

                                        // The file also needs at least one keyframe and a
                                        // timeLength that is not negative.
                                        if (canbeimported && smd.NumSkeletons > 0 && smd.timeLength >= 0)
                                        {
                                            string fileName = AnimationStorer.GetFileNameFromFullName(filePath);
                                            System.Windows.Forms.ListViewItem li = new ListViewItem(fileName);
                                            li.SubItems.Add(smd.timeLength.ToString());
                                            // The default target length is the file's length
                                            // capped at 233, so 500 gives 233 and 100 gives 100.
                                            int defaultAnimationScaledLength = System.Math.Min(233, smd.timeLength);
                                            li.SubItems.Add(defaultAnimationScaledLength.ToString());
                                            listViewAni.Items.Add(li);

                                            animationImportInfos.Add(new SMDAnimationImportInfo(filePath, defaultAnimationScaledLength));
                                        }
                                    }
                                }
                                catch (Exception sException)
                                {
                                    if (AbstractGraphicWindow.DebugingStatic)
                                    {
                                        MessageBox.Show(sException.ToString());
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    RefreshScene();
                }
                this.Cursor = oldCursor;
                graphicWindow.mainForm.Cursor = oldCursorWindow;

            }

            /// <summary>
            /// Selected rows and their infos are collected first and removed afterwards, because
            /// removing while looping over SelectedIndices would shift the indices. Infos are
            /// removed by reference.
            /// </summary>
            void btnRemove_Click(object sender, EventArgs e)
            {
                if (listViewAni.SelectedIndices != null && listViewAni.SelectedIndices.Count > 0)
                {
                    ArrayList lis = new ArrayList();
                    ArrayList ais = new ArrayList();
                    foreach (int selectionIndex in listViewAni.SelectedIndices)
                    {
                        lis.Add(listViewAni.Items[selectionIndex]);
                        ais.Add(animationImportInfos[selectionIndex]);
                    }
                    foreach (ListViewItem li in lis)
                    {
                        listViewAni.Items.Remove(li);
                    }
                    foreach (object o in ais)
                    {
                        animationImportInfos.Remove(o);
                    }
                }
            }

            /// <summary>
            /// True while SetControlByAniLength writes to nudAniLength, so the value-changed path
            /// does not write back into the list.
            /// </summary>
            bool updatingScaleToNud;
            protected override void UpdateAniLengthFromControl()   // This method could be invoked by events of NumericUpDown in the base class. Careful with its details.
            {
                if (listViewAni.SelectedIndices.Count > 0)
				{
					int selectedIndex = listViewAni.SelectedIndices[0];
					if (selectedIndex >= 0)
					{
                        if (updatingScaleToNud == false)
                        {
                            ListViewItem li = listViewAni.Items[selectedIndex];
                            // Copies the spinner value into the third column of the first selected
                            // row and into that row's scaleToLength.
                            int value = (int)nudAniLength.Value;
                            li.SubItems[2].Text = value.ToString();
                            ((SMDAnimationImportInfo)animationImportInfos[selectedIndex]).scaleToLength = value;
                        }
					}
				}
            }

            /// <summary>
            /// Loads the first selected row's scaleToLength into the spinner while
            /// updatingScaleToNud blocks the write-back.
            /// </summary>
            protected override void SetControlByAniLength()
            {
                if (listViewAni.SelectedIndices.Count > 0)
				{
					int selectedIndex = listViewAni.SelectedIndices[0];
					if (selectedIndex >= 0)
					{
                        updatingScaleToNud = true;
                        nudAniLength.Value = nudAniLength.Value; //yes, this is what is should be, in order to get the result of later value, while the value change in the above liine is erased, because of the below code which can activate the validate method.
                        nudAniLength.Value = ((SMDAnimationImportInfo)animationImportInfos[selectedIndex]).scaleToLength;
                        nudAniLength.Value = nudAniLength.Value; //same as above.
                        updatingScaleToNud = false;
					}
				}
            }
        }

        partial class SMDExporter
        {
            /// <summary>
            /// Static, so one value is shared by all SMDExporter instances.
            /// </summary>
            public static ExportMiscInfo exportMiscInfo;
            ModelFormatConverter modelFormatConverter;

            /// <summary>
            /// Keeps the converter that created this exporter.
            /// </summary>
            public SMDExporter(ModelFormatConverter modelFormatConverter)
            {
                this.modelFormatConverter = modelFormatConverter;
            }
        }
    }
}
