// Stand-in for Managed DirectX 9 (frame hierarchies, mesh containers, skin information, animation keys):
// no rendering or audio output.
using System;
using System.Collections.Generic;

namespace Microsoft.DirectX.Direct3D
{
    public struct ExtendedMaterial
    {
        public Material Material3D { get; set; }
        public string TextureFilename { get; set; }
    }

    public struct MeshData
    {
        public Mesh Mesh { get; set; }
    }

    /// <summary>Effect settings of a mesh container; .x effect templates are not read, so it stays empty.</summary>
    public struct EffectInstance { }

    public class Frame
    {
        public string Name { get; set; }
        public Matrix TransformationMatrix { get; set; } = Matrix.Identity;
        public MeshContainer MeshContainer { get; set; }
        public Frame FrameFirstChild { get; set; }
        public Frame FrameSibling { get; set; }

        /// <summary>Adds child as the parent's last child.</summary>
        public static void AppendChild(Frame parent, Frame child)
        {
            if (parent.FrameFirstChild == null) { parent.FrameFirstChild = child; return; }
            Frame f = parent.FrameFirstChild;
            while (f.FrameSibling != null) f = f.FrameSibling;
            f.FrameSibling = child;
        }

        public static Frame Find(Frame root, string name)
        {
            for (Frame f = root; f != null; f = f.FrameSibling)
            {
                if (f.Name == name) return f;
                Frame c = f.FrameFirstChild != null ? Find(f.FrameFirstChild, name) : null;
                if (c != null) return c;
            }
            return null;
        }

        /// <summary>Sphere around all meshes of the hierarchy (root and its siblings), placed by the frames' combined matrices.</summary>
        public static float CalculateBoundingSphere(Frame root, out Vector3 objectCenter)
        {
            var points = new List<Vector3>();
            Collect(root, Matrix.Identity, points);
            Vector3 sum = Vector3.Empty;
            foreach (Vector3 p in points) sum += p;
            objectCenter = points.Count > 0 ? sum * (1f / points.Count) : Vector3.Empty;
            float r = 0;
            foreach (Vector3 p in points) r = Math.Max(r, (p - objectCenter).Length());
            return r;
        }

        static void Collect(Frame first, Matrix parent, List<Vector3> points)
        {
            for (Frame f = first; f != null; f = f.FrameSibling)
            {
                Matrix combined = f.TransformationMatrix * parent;
                for (MeshContainer mc = f.MeshContainer; mc != null; mc = mc.NextContainer)
                {
                    Mesh m = mc.MeshData.Mesh;
                    if (m == null) continue;
                    byte[] d = m.vb.Bytes.Data;
                    for (int i = 0; i < m.NumberVertices; i++)
                        points.Add(Vector3.TransformCoordinate(MeshOps.Position(d, m.Stride, i), combined));
                }
                Collect(f.FrameFirstChild, combined, points);
            }
        }
    }

    public class MeshContainer
    {
        ExtendedMaterial[] materials = new ExtendedMaterial[0];
        int[] adjacency = new int[0];

        public string Name { get; set; }
        public MeshData MeshData { get; set; }
        public SkinInformation SkinInformation { get; set; }
        public MeshContainer NextContainer { get; set; }
        public EffectInstance EffectInstance { get; set; }

        public ExtendedMaterial[] GetMaterials() => (ExtendedMaterial[])materials.Clone();
        public void SetMaterials(ExtendedMaterial[] value) { materials = value == null ? new ExtendedMaterial[0] : (ExtendedMaterial[])value.Clone(); }
        public int[] GetAdjacency() => (int[])adjacency.Clone();
        public GraphicsStream GetAdjacencyStream() => GraphicsStream.FromArray(adjacency);
        public void SetAdjacency(int[] value) { adjacency = value == null ? new int[0] : (int[])value.Clone(); }
        public void SetAdjacency(GraphicsStream value) { adjacency = MeshOps.Ints(value) ?? new int[0]; }
    }

    /// <summary>The program's factory for frames and mesh containers, called by Mesh.LoadHierarchy*.</summary>
    public abstract class AllocateHierarchy
    {
        public abstract Frame CreateFrame(string name);
        public abstract MeshContainer CreateMeshContainer(string name, MeshData meshData, ExtendedMaterial[] materials,
            EffectInstance effectInstances, GraphicsStream adjacency, SkinInformation skinInfo);
    }

    /// <summary>
    /// Both classes are declared with no members, while the library's classes have abstract methods
    /// for reading and writing custom .x data. LoadHierarchy, LoadHierarchyFromFile and
    /// SaveHierarchyToFile in Mesh accept such an object but never use it.
    /// </summary>
    public abstract class LoadUserData { }
    public abstract class SaveUserData { }

    public class AnimationRootFrame
    {
        internal AnimationRootFrame(Frame root, AnimationController controller) { FrameHierarchy = root; AnimationController = controller; }
        public Frame FrameHierarchy { get; }
        public AnimationController AnimationController { get; }
    }

    public class BoneCombination
    {
        public int AttribId { get; set; }
        public int FaceStart { get; set; }
        public int FaceCount { get; set; }
        public int VertexStart { get; set; }
        public int VertexCount { get; set; }
        public int[] BoneId { get; set; }
    }

    public class BoneInfluences
    {
        readonly int[] vertices; readonly float[] weights;
        internal BoneInfluences(int[] vertices, float[] weights) { this.vertices = vertices; this.weights = weights; }
        public int[] GetVertices() => (int[])vertices.Clone();
        public float[] GetWeights() => (float[])weights.Clone();
    }

    /// <summary>Bones of a skinned mesh: names, offset matrices and the vertices each bone moves.</summary>
    public class SkinInformation
    {
        internal readonly string[] names;
        internal readonly Matrix[] offsets;
        internal readonly int[][] influenceVertices;
        internal readonly float[][] influenceWeights;

        public SkinInformation(int numVertices, VertexFormats fvf, int numBones)
        {
            NumberVertices = numVertices; VertexFormat = fvf;
            names = new string[numBones];
            offsets = new Matrix[numBones];
            influenceVertices = new int[numBones][];
            influenceWeights = new float[numBones][];
            for (int i = 0; i < numBones; i++) { offsets[i] = Matrix.Identity; influenceVertices[i] = new int[0]; influenceWeights[i] = new float[0]; }
        }

        internal int NumberVertices { get; }
        internal VertexFormats VertexFormat { get; }
        public int NumberBones => names.Length;
        public float MinBoneInfluence { get; set; }

        public void SetBoneName(int bone, string name) { names[bone] = name; }
        public string GetBoneName(int bone) => names[bone];
        public void SetBoneOffsetMatrix(int bone, Matrix boneTransform) { offsets[bone] = boneTransform; }
        public Matrix GetBoneOffsetMatrix(int bone) => offsets[bone];
        public void SetBoneInfluence(int bone, int numInfluences, int[] vertices, float[] weights)
        {
            influenceVertices[bone] = new int[numInfluences];
            influenceWeights[bone] = new float[numInfluences];
            Array.Copy(vertices, influenceVertices[bone], numInfluences);
            Array.Copy(weights, influenceWeights[bone], numInfluences);
        }
        public BoneInfluences GetBoneInfluence(int bone) => new BoneInfluences(influenceVertices[bone], influenceWeights[bone]);

        /// <summary>The most bones touching the vertices of any one face.</summary>
        public int GetMaxFaceInfluences(IndexBuffer indexBuffer, int numFaces)
        {
            List<int>[] bones = Skinning.VertexBones(this);
            int[] idx = indexBuffer.ReadIndices();
            int max = 0;
            var set = new HashSet<int>();
            for (int f = 0; f < numFaces; f++)
            {
                set.Clear();
                for (int k = 0; k < 3; k++) { int v = idx[f * 3 + k]; if (v < bones.Length) set.UnionWith(bones[v]); }
                max = Math.Max(max, set.Count);
            }
            return max;
        }

        public Mesh ConvertToBlendedMesh(Mesh mesh, MeshFlags options, GraphicsStream adjacencyIn, out int maxFaceInfluence, out BoneCombination[] boneCombinationTable) =>
            Skinning.Blended(this, mesh, options, out maxFaceInfluence, out boneCombinationTable);

        public Mesh ConvertToIndexedBlendedMesh(Mesh mesh, MeshFlags options, int[] adjacencyIn, int paletteSize, out int maxVertexInfluence,
            out BoneCombination[] boneCombinationTable, out int[] adjacencyOut, out int[] faceRemap, out GraphicsStream vertexRemap)
        {
            Mesh m = Skinning.Indexed(this, mesh, options, paletteSize, out maxVertexInfluence, out boneCombinationTable, out faceRemap, out int[] vr);
            vertexRemap = GraphicsStream.FromArray(vr);
            adjacencyOut = new int[m.NumberFaces * 3];
            m.GenerateAdjacency(0f, adjacencyOut);
            return m;
        }
    }

    /// <summary>Keys of an animation set built for saving (.x AnimationSet).</summary>
    public class KeyframedAnimationSet
    {
        internal readonly List<(string frame, KeyVector3[] s, KeyQuaternion[] r, KeyVector3[] t)> animations = new List<(string, KeyVector3[], KeyQuaternion[], KeyVector3[])>();
        /// <summary>
        /// playbackType, numberAnimations and callbackKeys are dropped, while the library keeps the
        /// playback type and the callbacks. RegisterAnimationKeys appends with no limit and returns
        /// the new entry's index, 0 for the first.
        /// </summary>
        public KeyframedAnimationSet(string name, double ticksPerSecond, PlaybackType playbackType, int numberAnimations, KeyCallback[] callbackKeys)
        {
            Name = name; SourceTicksPerSecond = ticksPerSecond;
        }
        public string Name { get; }
        internal double SourceTicksPerSecond { get; }
        public int RegisterAnimationKeys(string name, KeyVector3[] scaleKeys, KeyQuaternion[] rotationKeys, KeyVector3[] translationKeys)
        {
            animations.Add((name, scaleKeys ?? new KeyVector3[0], rotationKeys ?? new KeyQuaternion[0], translationKeys ?? new KeyVector3[0]));
            return animations.Count - 1;
        }
    }

    public struct KeyCallback { }
    public struct KeyVector3
    {
        public float Time { get; set; }
        public Vector3 Value { get; set; }
    }
    public struct KeyQuaternion
    {
        public float Time { get; set; }
        public Quaternion Value { get; set; }
    }

    /// <summary>Holds the animation sets written with SaveHierarchyToFile or read by LoadHierarchy*; plays nothing.</summary>
    public class AnimationController
    {
        internal readonly List<KeyframedAnimationSet> sets = new List<KeyframedAnimationSet>();
        /// <summary>
        /// All four limits are ignored, so RegisterAnimationSet adds any number of sets. The
        /// library's controller holds no more than maxNumberAnimationSets.
        /// </summary>
        public AnimationController(int maxNumberMatrices, int maxNumberAnimationSets, int maxNumberTracks, int maxNumberEvents) { }
        internal AnimationController() { }
        public void RegisterAnimationSet(KeyframedAnimationSet set) { sets.Add(set); }
    }
}
