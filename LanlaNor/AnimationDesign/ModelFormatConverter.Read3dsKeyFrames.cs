using System;
using System.Collections;
using System.Drawing;
using System.IO;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor.AnimationDesign
{
    public partial class ModelFormatConverter
    {
        /// <summary>
        /// Up axis of a right-handed model file, in the order of the up-axis combo boxes. The names are written
        /// as they are into COLLADA's up_axis element.
        /// </summary>
        public enum UpAxisType
        {
            X_UP,
            Y_UP,
            Z_UP
        }

        /// <summary>
        /// How rotations are written to COLLADA, in the order of the rotation format combo boxes.
        /// </summary>
        public enum RotationStyle
        {
            RotationZYX,
            RotationXYZ,
            RotationAxis
        }

        /// <summary>
        /// 3ds chunk ids the reader and writer name. Ids above 0x7FFF are kept as their 16-bit pattern, as the
        /// chunk header's short id holds them.
        /// </summary>
        enum ChunkID_3ds : short
        {
            FloatColor = 0x0010,
            BiteColor = 0x0011,
            BiteColorGammaAdjusted = 0x0012,
            FloatColorGammaAdjusted = 0x0013,
            BiteData = 0x0030,
            FloatData = 0x0031,
            Chunk3DEditor = 0x3D3D,
            EditObject = 0x4000,
            EditTriMesh = 0x4100,
            MeshVertexLocations = 0x4110,
            MeshFaces = 0x4120,
            MeshFaceBundling = 0x4130,
            MeshMappingCoordinates = 0x4140,
            MeshSmoothing = 0x4150,
            MeshLocalAxis = 0x4160,
            Main3DS = 0x4D4D,
            MaterialName = unchecked((short)0xA000),
            MaterialAmbient = unchecked((short)0xA010),
            MaterialDiffuse = unchecked((short)0xA020),
            MaterialSpecular = unchecked((short)0xA030),
            MaterialShininess = unchecked((short)0xA040),
            MaterialSpecularLevel = unchecked((short)0xA041),
            MaterialTransparency = unchecked((short)0xA050),
            DiffuseMapTexture = unchecked((short)0xA200),
            MappingFilename = unchecked((short)0xA300),
            MapFlags = unchecked((short)0xA351),
            MapIcon = unchecked((short)0xA353),
            MapPercentWidth = unchecked((short)0xA354),
            MapPercentHeight = unchecked((short)0xA356),
            MapMatrix = unchecked((short)0xA35C),
            EditMaterial = unchecked((short)0xAFFF),
            KeyFramer = unchecked((short)0xB000),
            KeyFrameAmbient = unchecked((short)0xB001),
            KeyFrameDes = unchecked((short)0xB002),
            KeyFrameMesh = unchecked((short)0xB003),
            KeyFrameCollisionEvent = unchecked((short)0xB004),
            KeyFrameMotionBlurEffect = unchecked((short)0xB005),
            KeyFrameAnimation = unchecked((short)0xB008),
            KeyFramePreviewTimelineInfo = unchecked((short)0xB009),
            KeyFrameInfo = unchecked((short)0xB00A),
            KeyFrameHierarchy = unchecked((short)0xB010),
            KeyFrameInstanceName = unchecked((short)0xB011),
            KeyFramePivot = unchecked((short)0xB013),
            KeyFramePositionTrack = unchecked((short)0xB020),
            KeyFrameRotationTrack = unchecked((short)0xB021),
            KeyFrameScaleTrack = unchecked((short)0xB022)
        }

        /// <summary>
        /// Loads the texture a model file names into skinMaterial: the folder part is dropped and the file is
        /// looked up beside the model (filePath ends with a separator), as the OBJ reader does. A name without
        /// extension (MD5 shaders) is tried with the image extensions the fetcher reads. fileNames holds the
        /// object file names given so far; the new one is made unique among them and added. The texture does
        /// not come from the library, so the material keeps no source file name; one not found leaves the
        /// material without texture.
        /// </summary>
        private static void ImportTexture(string filePath, string textureName, SkinMaterial skinMaterial, ArrayList fileNames, AbstractGraphicWindow graphicWindow)
        {
            skinMaterial.fileNameOnSource = null;
            if (textureName == null || textureName.Trim() == string.Empty)
                return;

            string shortFileName = AnimationStorer.GetFileNameFromFullName(Uri.UnescapeDataString(textureName.Trim()));
            string fileName = filePath + shortFileName;
            if (!File.Exists(fileName) && Path.GetExtension(shortFileName) == string.Empty)
            {
                foreach (string extension in new string[] { ".tga", ".png", ".jpg", ".bmp", ".dds" })
                {
                    if (File.Exists(fileName + extension))
                    {
                        shortFileName += extension;
                        fileName += extension;
                        break;
                    }
                }
            }
            if (!File.Exists(fileName))
                return;

            byte[] data;
            Bitmap bitmap;
            bool alphaState;
            bool resized;
            if (ImageFileFetcher.Fetch(fileName, graphicWindow.device, 64, 64, Color.Gray, true, out data, out bitmap, out alphaState, out resized))
            {
                if (bitmap != null)
                    bitmap.Dispose();

                if (data != null)
                {
                    skinMaterial.fileNameOnObject = AnimationStorer.GetUniqueFileName(shortFileName, fileNames, null);
                    fileNames.Add(skinMaterial.fileNameOnObject);
                    skinMaterial.alphaState = skinMaterial.alphaState || alphaState;
                    skinMaterial.fileNameOnMachine = AnimationStorer.WriteTemperaryTextureFile(data);
                }
            }
        }

        /// <summary>
        /// The import side of ConvertToRightHandedSpace: the character is first moved into Direct3D's axes by
        /// convertMat (the roots take it), then every frame that has become right-handed gets its local Z
        /// flipped, its components' vertices, normals and winding mirrored, and its direct child bones
        /// re-expressed in the flipped space. Frames only are left converted when called per animation sample.
        /// </summary>
        private static void ConvertToLeftHandedSystem(Character character, BaseCharacterHolder characterHolder, Matrix convertMat)
        {
            character.UpdateFrameMatrices();
            foreach (FrameDerived frame in character.allFrames)
            {
                if (frame.parentFrame == null)
                    frame.TransformationMatrix = frame.transformPrev = frame.transformPrev * convertMat;
            }
            character.UpdateFrameMatrices();

            foreach (FrameDerived frame in character.allFrames)
            {
                frame.isRightHanded = !My3DUtil.IsMatrixLeftHanded(frame.CombinedTransformationMatrix);
            }

            foreach (FrameDerived frame in character.allFrames)
            {
                if (!frame.isRightHanded)
                    continue;

                frame.isRightHanded = false;
                frame.transformPrev.M31 = -frame.transformPrev.M31;
                frame.transformPrev.M32 = -frame.transformPrev.M32;
                frame.transformPrev.M33 = -frame.transformPrev.M33;
                frame.TransformationMatrix = frame.transformPrev;

                foreach (BaseComponent component in characterHolder.components)
                {
                    if (component.frame != frame)
                        continue;

                    foreach (BaseVertex vertex in component.vertices)
                    {
                        vertex.vPos.Z = -vertex.vPos.Z;
                        foreach (VertexSmoothGroup smoothGroup in vertex.smoothGroups)
                        {
                            smoothGroup.normal.Z = -smoothGroup.normal.Z;
                        }
                    }
                    foreach (BasePolygon poly in component.polys)
                    {
                        ArrayList reversed = new ArrayList();
                        reversed.Add(poly.vertices[0]);
                        for (int i = poly.vertices.Length - 1; i > 0; i--)
                        {
                            reversed.Add(poly.vertices[i]);
                        }
                        poly.vertices = BaseVertex.Convert(reversed);
                    }
                }

                FrameDerived[] childBoneFrames = FrameDerived.FindDirectChildBoneFrames(frame, false);
                if (childBoneFrames != null)
                {
                    foreach (FrameDerived boneFrame in childBoneFrames)
                    {
                        boneFrame.transformPrev.M13 = -boneFrame.transformPrev.M13;
                        boneFrame.transformPrev.M23 = -boneFrame.transformPrev.M23;
                        boneFrame.transformPrev.M33 = -boneFrame.transformPrev.M33;
                        boneFrame.transformPrev.M43 = -boneFrame.transformPrev.M43;
                        boneFrame.TransformationMatrix = boneFrame.transformPrev;
                    }
                }
            }
            character.UpdateFrameMatrices();
        }

        /// <summary>
        /// Reads one object node of the keyframer (as WriteKeyFrameChunk writes it): the hierarchy header,
        /// the instance name (a dummy's real name), the pivot and the position, rotation and scale tracks.
        /// </summary>
        Frame_3ds ReadKeyFrameDesChunk(ChunkInfo_3ds chunkInfo, FileStream st)
        {
            Frame_3ds frame_3ds = new Frame_3ds();
            string instanceName = null;

            ChunkInfo_3ds childChunkInfo;
            long pos;
            while (true)
            {
                childChunkInfo = ReadChunkInfo(st);

                switch (childChunkInfo.id)
                {
                    case (short)ChunkID_3ds.KeyFrameHierarchy:
                        frame_3ds.frame = ReadHierarchyChunk(childChunkInfo, st);
                        break;
                    case (short)ChunkID_3ds.KeyFrameInstanceName:
                        instanceName = ReadString_3ds(st).Trim();
                        break;
                    case (short)ChunkID_3ds.KeyFramePivot:
                        frame_3ds.vPivot = new Vector3(ReadFloat(st), ReadFloat(st), ReadFloat(st));
                        break;
                    case (short)ChunkID_3ds.KeyFramePositionTrack:
                        ReadVectorTrack(st, out frame_3ds.positionKeysPositions, out frame_3ds.vPositions);
                        break;
                    case (short)ChunkID_3ds.KeyFrameRotationTrack:
                        {
                            int[] keys = ReadTrackHeader(st);
                            frame_3ds.rotationKeysPositions = keys;
                            frame_3ds.rotationMatrices = new Matrix[keys.Length];
                            Matrix rotation = Matrix.Identity;
                            for (int i = 0; i < keys.Length; i++)
                            {
                                keys[i] = ReadTrackKey(st);
                                float angle = ReadFloat(st);
                                Vector3 axis = new Vector3(ReadFloat(st), ReadFloat(st), ReadFloat(st));
                                // Each key turns on from the one before; the writer wrote the angle negated.
                                if (axis.Length() > 0)
                                    rotation = Matrix.RotationAxis(axis, -angle) * rotation;
                                frame_3ds.rotationMatrices[i] = rotation;
                            }
                        }
                        break;
                    case (short)ChunkID_3ds.KeyFrameScaleTrack:
                        ReadVectorTrack(st, out frame_3ds.scaleKeysPositions, out frame_3ds.vScales);
                        break;
                }

                pos = childChunkInfo.offset + childChunkInfo.size;
                if (pos <= childChunkInfo.offset)
                    break;
                if (pos >= chunkInfo.offset + chunkInfo.size)
                    break;
                if (pos > st.Length)
                    break;
                st.Position = pos;
            }

            if (frame_3ds.frame != null && frame_3ds.frame.Name == "$$$DUMMY" && instanceName != null && instanceName != string.Empty)
                frame_3ds.frame.Name = instanceName;

            return frame_3ds;
        }

        /// <summary>Track header: flags, 8 unused bytes and the key count; gives an array of that size.</summary>
        int[] ReadTrackHeader(FileStream st)
        {
            ReadUShort(st);
            ReadUInt(st);
            ReadUInt(st);
            return new int[ReadInt(st)];
        }

        /// <summary>Key header: frame number and spline flags, whose set bits each add one float to skip.</summary>
        int ReadTrackKey(FileStream st)
        {
            int frameNumber = ReadInt(st);
            ushort flags = ReadUShort(st);
            for (int bit = 0; bit < 5; bit++)
            {
                if ((flags & (1 << bit)) != 0)
                    ReadFloat(st);
            }
            return frameNumber;
        }

        void ReadVectorTrack(FileStream st, out int[] keys, out Vector3[] values)
        {
            keys = ReadTrackHeader(st);
            values = new Vector3[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i] = ReadTrackKey(st);
                values[i] = new Vector3(ReadFloat(st), ReadFloat(st), ReadFloat(st));
            }
        }

        private partial class Frame_3ds
        {
            /// <summary>
            /// Takes the frame's present local matrix apart into the position, rotation and scale that SetMatrix
            /// falls back on where a track has no keys, undoing SetMatrix's column flip first.
            /// </summary>
            public void RetrieveOriginalData()
            {
                Matrix m = frame.transformPrev;
                if (handedChanged)
                {
                    m.M11 = -m.M11; m.M21 = -m.M21; m.M31 = -m.M31;
                    if (frame.parentFrame.parentFrame != null)
                    {
                        m.M12 = -m.M12; m.M22 = -m.M22; m.M32 = -m.M32;
                        m.M13 = -m.M13; m.M23 = -m.M23; m.M33 = -m.M33;
                    }
                }
                originalPos = new Vector3(m.M41, m.M42, m.M43);
                originalScale = new Vector3(new Vector3(m.M11, m.M12, m.M13).Length(),
                    new Vector3(m.M21, m.M22, m.M23).Length(), new Vector3(m.M31, m.M32, m.M33).Length());
                originalRotationMatrix = My3DUtil.NormalizeMatrix(m);
                originalRotationMatrix.M41 = 0;
                originalRotationMatrix.M42 = 0;
                originalRotationMatrix.M43 = 0;
            }
        }

        private partial class Collada
        {
            private partial class Mesh
            {
                /// <summary>
                /// Turns the read elements into mesh data: vPoints from the vertices' position source, and per
                /// face (in the order polygons, polylist, triangles, trifans, tristrips) its point indices, its
                /// material symbol and its group symbol (the face set's name), and for each point the corners
                /// that use it, each corner's polyIndex being its face.
                /// </summary>
                public virtual void ConvertToMeshData()
                {
                    this.vertices.GetSources();
                    if (this.vertices.sources.Count == 0)
                        return;
                    Collada.Source positionSource = (Collada.Source)this.vertices.sources[0];
                    if (positionSource.float_array == null || positionSource.float_array.floats == null)
                        return;

                    float[] floats = positionSource.float_array.floats;
                    int stride = (int)positionSource.stride;
                    this.vPoints = new Vector3[floats.Length / stride];
                    for (int i = 0; i < this.vPoints.Length; i++)
                    {
                        this.vPoints[i] = new Vector3(floats[i * stride], stride > 1 ? floats[i * stride + 1] : 0, stride > 2 ? floats[i * stride + 2] : 0);
                    }

                    this.arFaceIndices = new ArrayList();
                    this.arFaceMaterials = new ArrayList();
                    this.arFaceGroupSymbols = new ArrayList();
                    this.vertexPoint_polyPoints = new ArrayList[this.vPoints.Length];

                    ArrayList faceSets = new ArrayList();
                    faceSets.AddRange(this.ar_polygons);
                    faceSets.AddRange(this.ar_polylist);
                    faceSets.AddRange(this.ar_triangles);
                    faceSets.AddRange(this.ar_trifans);
                    faceSets.AddRange(this.ar_tristrips);
                    foreach (Faces faces in faceSets)
                    {
                        faces.ConvertToMeshData_New();
                        if (faces.arPolyPoints == null)
                            continue;

                        foreach (Collada.PolyPoint[] polyPoints in faces.arPolyPoints)
                        {
                            int faceIndex = this.arFaceIndices.Count;
                            int[] indices = new int[polyPoints.Length];
                            for (int j = 0; j < polyPoints.Length; j++)
                            {
                                Collada.PolyPoint polyPoint = polyPoints[j];
                                polyPoint.polyIndex = faceIndex;
                                indices[j] = polyPoint.vertexIndex;
                                if (this.vertexPoint_polyPoints[polyPoint.vertexIndex] == null)
                                    this.vertexPoint_polyPoints[polyPoint.vertexIndex] = new ArrayList();
                                this.vertexPoint_polyPoints[polyPoint.vertexIndex].Add(polyPoint);
                            }
                            this.arFaceIndices.Add(indices);
                            this.arFaceMaterials.Add(faces.material);
                            this.arFaceGroupSymbols.Add(faces.name);
                        }
                    }
                }
            }

            private partial class Faces
            {
                /// <summary>
                /// Fills a corner from its indices into the first source of each semantic (sources are sorted
                /// by set). An index past its source's end sets indexOutoffRange, which drops the face set.
                /// </summary>
                protected void SetPolyPointContents(Collada.PolyPoint polyPoint, int vertexIndex, int normalIndex, int colorIndex, int txcoordIndex)
                {
                    Vector3 v;
                    polyPoint.vertexIndex = vertexIndex;
                    if (this.vertexSources.Count > 0)
                    {
                        polyPoint.vertexSource = (Collada.Source)this.vertexSources[0];
                        if (GetSourceValue(polyPoint.vertexSource, vertexIndex, out v))
                            polyPoint.vPos = v;
                    }
                    else
                    {
                        this.indexOutoffRange = true;
                    }

                    if (normalIndex > -1 && this.normalSources.Count > 0)
                    {
                        polyPoint.normalIndex = normalIndex;
                        polyPoint.normalSource = (Collada.Source)this.normalSources[0];
                        if (GetSourceValue(polyPoint.normalSource, normalIndex, out v))
                            polyPoint.vNormal = new ReferenceVector3(v);
                    }

                    if (colorIndex > -1 && this.colorSources.Count > 0)
                    {
                        polyPoint.colorIndex = colorIndex;
                        polyPoint.colorSource = (Collada.Source)this.colorSources[0];
                        if (GetSourceValue(polyPoint.colorSource, colorIndex, out v))
                            polyPoint.vColor = new ReferenceVector3(v);
                    }

                    if (txcoordIndex > -1 && this.txcoordSources.Count > 0)
                    {
                        polyPoint.txCoordIndex = txcoordIndex;
                        polyPoint.txCoordSource = (Collada.Source)this.txcoordSources[0];
                        if (GetSourceValue(polyPoint.txCoordSource, txcoordIndex, out v))
                            polyPoint.vTxCoord = v;
                    }
                }

                /// <summary>Up to three floats of one element of a float source; missing ones read 0.</summary>
                private bool GetSourceValue(Collada.Source source, int index, out Vector3 value)
                {
                    value = Vector3.Empty;
                    int stride = (int)source.stride;
                    if (source.float_array == null || source.float_array.floats == null || index < 0 ||
                        (index + 1) * stride > source.float_array.floats.Length)
                    {
                        this.indexOutoffRange = true;
                        return false;
                    }
                    float[] floats = source.float_array.floats;
                    value = new Vector3(floats[index * stride], stride > 1 ? floats[index * stride + 1] : 0, stride > 2 ? floats[index * stride + 2] : 0);
                    return true;
                }
            }
        }

        public partial class AnimationSampler
        {
            public partial class FramePoseInfoHolder
            {
                public partial class FramePoseInfo
                {
                    /// <summary>
                    /// Records the holder's frame as it stands at time: its local matrix, translation, row scales,
                    /// animation scales, and its rotation as a quaternion, an axis and angle, and XYZ and ZYX
                    /// angles. Angles and axis follow on from the holder's previous record, so keys do not jump.
                    /// </summary>
                    public FramePoseInfo(FramePoseInfoHolder framePoseInfoHolder, float time)
                    {
                        this.framePoseInfoHolder = framePoseInfoHolder;
                        this.time = time;
                        FrameDerived frame = framePoseInfoHolder.frame;
                        bool first = framePoseInfoHolder.FramePoseInfos.Count == 0;

                        this.matrix = frame.transformPrev;
                        this.translate = new Vector3(matrix.M41, matrix.M42, matrix.M43);
                        this.vScaleMatrix = new Vector3(new Vector3(matrix.M11, matrix.M12, matrix.M13).Length(),
                            new Vector3(matrix.M21, matrix.M22, matrix.M23).Length(), new Vector3(matrix.M31, matrix.M32, matrix.M33).Length());
                        this.vScaleAnimation = frame.vScale;
                        this.vScaleAnimationParent = frame.parentFrame != null ? frame.parentFrame.vScale : new Vector3(1, 1, 1);

                        Matrix rotation = My3DUtil.NormalizeMatrix(matrix);
                        rotation.M41 = 0;
                        rotation.M42 = 0;
                        rotation.M43 = 0;
                        this.quaternion = Quaternion.RotationMatrix(rotation);

                        this.rotationAxis = first ? new Vector3(1, 0, 0) : framePoseInfoHolder.rotateAxisesSave1;
                        this.rotationAngle = 0;
                        My3DUtil.QuaternionToAxisAngle(this.quaternion, ref this.rotationAxis, ref this.rotationAngle);
                        if (!first)
                        {
                            if (Vector3.Dot(this.rotationAxis, framePoseInfoHolder.rotateAxisesSave1) < 0)
                            {
                                this.rotationAxis = -this.rotationAxis;
                                this.rotationAngle = -this.rotationAngle;
                            }
                            float turn = 2 * (float)Math.PI;
                            while (this.rotationAngle - framePoseInfoHolder.rotateAnglesSave1 > Math.PI) this.rotationAngle -= turn;
                            while (this.rotationAngle - framePoseInfoHolder.rotateAnglesSave1 < -Math.PI) this.rotationAngle += turn;
                        }
                        framePoseInfoHolder.rotateAxisesSave1 = this.rotationAxis;
                        framePoseInfoHolder.rotateAnglesSave1 = this.rotationAngle;

                        My3DUtil.GetMatrixRotationRepresentationXYZ(rotation, framePoseInfoHolder.angleXSave_xyz, framePoseInfoHolder.angleYSave_xyz,
                            framePoseInfoHolder.angleZSave_xyz, !first, out this.angleX_xyz, out this.angleY_xyz, out this.angleZ_xyz);
                        My3DUtil.GetMatrixRotationRepresentationZYX(rotation, framePoseInfoHolder.angleXSave_zyx, framePoseInfoHolder.angleYSave_zyx,
                            framePoseInfoHolder.angleZSave_zyx, !first, out this.angleX_zyx, out this.angleY_zyx, out this.angleZ_zyx);
                        framePoseInfoHolder.angleXSave_xyz = this.angleX_xyz;
                        framePoseInfoHolder.angleYSave_xyz = this.angleY_xyz;
                        framePoseInfoHolder.angleZSave_xyz = this.angleZ_xyz;
                        framePoseInfoHolder.angleXSave_zyx = this.angleX_zyx;
                        framePoseInfoHolder.angleYSave_zyx = this.angleY_zyx;
                        framePoseInfoHolder.angleZSave_zyx = this.angleZ_zyx;
                    }
                }
            }
        }
    }
}
