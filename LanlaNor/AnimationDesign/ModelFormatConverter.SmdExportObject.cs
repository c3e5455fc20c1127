/*
 * Converts a character into Valve's SMD text format: a reference file with the bind-pose skeleton
 * and world-space triangles, the texture files those triangles use, and one extra SMD per
 * animation set holding sampled bone keys. BuildSMDFrames first flattens the scene frame tree into
 * an ordered bone list whose indexes are the bone IDs, and every later step (skeleton lines,
 * triangle bone links, animation keys) resolves frames to IDs through that list. Export reads its
 * settings from SMDExporter.exportMiscInfo and the object's fileName, filePath and graphicWindow.
 * Exporting transforms vertex data in place and then clears each component's geometry. Joints,
 * Mesh and Frame_SMD also serve reading: Joints.Read collects bone lines up to "end" and then
 * links parents and makes names unique.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using LanlaNor.FileManager;
using LanlaNor.BasicD3DClasses;

namespace LanlaNor.AnimationDesign
{
    /// <summary>
    /// Summary description for ModelFormatConverter.
    /// </summary>
    public partial class ModelFormatConverter
    {

        #region SMD (Studiomdl Model file format introduced by Valve Corp)
        private partial class Object_SMD
        {
            /// <summary>
            /// Writes the reference SMD, copies used textures beside it and writes one animation
            /// SMD per set, all against the same bone list so bone IDs agree across every output
            /// file.
            /// </summary>
            public void Export()
            {
                BaseCharacterHolder characterHolder = SMDExporter.exportMiscInfo.characterHolder;


                //Create frames
                ArrayList ar_Frame_SMD = new ArrayList();
                // Fills the list in depth-first preorder, so the root gets ID 0 and every parent
                // appears before its children, as the skeleton and node sections need.
                BuildSMDFrames(characterHolder.CharacterObject.frameRoot, null, ar_Frame_SMD);
                // Maps each scene frame to its bone record so components and blending frames can
                // be turned into bone IDs; a frame outside the tree yields null here.
                Hashtable fram_frameSMDIndex_Table = new Hashtable();
                foreach (Frame_SMD frame_SMD in ar_Frame_SMD)
                {
                    fram_frameSMDIndex_Table[frame_SMD.frame] = frame_SMD;
                }

                Matrix matLocal;
                string strFrameMatrix;
                float xAngle = 0, yAngle = 0, zAngle = 0;

                // The writer stays open through the triangle and texture steps and is closed
                // explicitly before the variable is reused for animation files.
                System.IO.StreamWriter sr = new System.IO.StreamWriter(fileName);
                {
                    // Given the same bone list as each animation file, so the shared header lists
                    // identical IDs everywhere.
                    WriteCommonPart(sr, ar_Frame_SMD);

                    sr.WriteLine("skeleton");
                    // The reference skeleton holds a single key at time 0, the bind pose.
                    sr.WriteLine("time 0");
                    foreach (Frame_SMD frame_SMD in ar_Frame_SMD)
                    {
                        // With DirectX row vectors, combined = local * parentCombined, so
                        // multiplying by the inverted parent combined matrix recovers the local
                        // matrix. Example: parent combined is a pure translation (0,10,0) and
                        // child combined is (0,15,0), so the local translation M41..M43 becomes
                        // (0,5,0). The root has no parent and keeps its combined matrix.
                        matLocal = frame_SMD.frame.CombinedTransformationMatrix;
                        if (frame_SMD.frame.parentFrame != null)
                        {
                            matLocal *= Matrix.Invert(frame_SMD.frame.parentFrame.CombinedTransformationMatrix);
                        }
                        //ID
                        strFrameMatrix = frame_SMD.ID.ToString();
                        //Position
                        strFrameMatrix += " " + GetTrimedFloatString(matLocal.M41) +
                                            " " + GetTrimedFloatString(matLocal.M42) +
                                            " " + GetTrimedFloatString(matLocal.M43);
                        // Splits the local rotation into Z-Y-X Euler angles, so each skeleton line
                        // reads: ID, position x y z, rotation x y z.
                        My3DUtil.GetMatrixRotationRepresentationZYX(matLocal, 0, 0, 0, false, out xAngle, out yAngle, out zAngle);
                        //Angles
                        strFrameMatrix += " " + GetTrimedFloatString(xAngle) +
                                            " " + GetTrimedFloatString(yAngle) +
                                            " " + GetTrimedFloatString(zAngle);
                        sr.WriteLine(strFrameMatrix);
                    }
                    sr.WriteLine("end");
                    sr.WriteLine(string.Empty);
                    sr.WriteLine("triangles");


                    //Create skin materials
                    ArrayList ar_txFilename = new ArrayList();
                    // Fallback material for polygons without a skin material or without a mapped
                    // texture name; it is added to the name list first so generated names cannot
                    // repeat it.
                    string txGeneralFilename = "material_0";
                    ar_txFilename.Add(txGeneralFilename);

                    foreach (SkinMaterial skinMaterial in characterHolder.skinMaterials)
                    {
                        // Resets the flag that the triangle loop uses as an "already collected"
                        // marker, so each used material enters ar_skinMaterial once per export.
                        skinMaterial.generalFlag = false;
                        if (skinMaterial.fileNameOnObject != null)
                        {
                            ar_txFilename.Add(skinMaterial.fileNameOnObject);
                        }
                    }
                    // Runs as a second pass, after every existing name is in the list, so
                    // generated names never clash with names met later in the collection.
                    foreach (SkinMaterial skinMaterial in characterHolder.skinMaterials)
                    {
                        if (skinMaterial.fileNameOnObject == null)
                        {
                            string temp = My3DUtil.GetUniqueName(ar_txFilename, "material_01");
                            skinMaterial.fileNameOnObject = temp;
                            ar_txFilename.Add(temp);
                        }
                    }


                    //Build triangle faces
                    ArrayList ar_skinMaterial = new ArrayList();
                    //Update vertex-postions to world
                    foreach (BaseComponent component in characterHolder.components)
                    {
                        // Moves positions and smooth-group normals into world space in place; the
                        // triangle loop writes these world values, with a vertex's bone link only
                        // naming the bone.
                        foreach (BaseVertex v in component.vertices)
                        {
                            v.worldPosition = Vector3.TransformCoordinate(v.vPos, component.frame.CombinedTransformationMatrix);
                            foreach (VertexSmoothGroup g in v.smoothGroups)
                            {
                                // TransformNormal ignores translation; the result is renormalized
                                // because scaling in the frame matrix changes the normal's length.
                                g.normal = My3DUtil.NormalizeVector3(Vector3.TransformNormal(g.normal, component.frame.CombinedTransformationMatrix));
                            }
                        }
                    }
                    foreach (BaseComponent component in characterHolder.components)
                    {
                        // Default bone for every vertex of this component unless all meshes are
                        // attached to the root bone.
                        int boneIndex = ((Frame_SMD)fram_frameSMDIndex_Table[component.frame]).ID;
                        FrameDerived[] ar_Frames = component.GetFrames();
                        foreach (BasePolygon poly in component.polys)
                        {
                            // Fan triangulation: a polygon of n vertices gives n-2 triangles (0,
                            // j+1, j+2). Example: quad v0..v3 gives (v0,v1,v2) and (v0,v2,v3); a
                            // polygon with fewer than three vertices gives none.
                            for (int j = 0; j < poly.vertices.Length - 2; j++)
                            {
                                string txFilename_skinMaterial = txGeneralFilename;
                                if (poly.skinMaterial != null)
                                {
                                    if (poly.skinMaterial.fileNameOnObject != null)
                                    {
                                        // Texture names are mapped through the renamed-file table;
                                        // a name missing from the table falls back to material_0.
                                        txFilename_skinMaterial = (string)SMDExporter.exportMiscInfo.txFileName_txFilenameNew_table[poly.skinMaterial.fileNameOnObject];
                                        if (txFilename_skinMaterial == null) 
                                            txFilename_skinMaterial = txGeneralFilename;
                                    }
                                    // Collects each material actually used by a polygon once, so
                                    // only those textures are copied later.
                                    if (!poly.skinMaterial.generalFlag)
                                    {
                                        poly.skinMaterial.generalFlag = true;
                                        ar_skinMaterial.Add(poly.skinMaterial);
                                    }
                                }

                                // Each SMD triangle is a material line followed by three vertex
                                // lines.
                                sr.WriteLine(txFilename_skinMaterial);
                                BaseVertex[] vertices = new BaseVertex[3];
                                vertices[0] = poly.vertices[0];
                                vertices[1] = poly.vertices[j + 1];
                                vertices[2] = poly.vertices[j + 2];
                                for (int i = 0; i < 3; i++)
                                {
                                    BaseVertex vertex = vertices[i];
                                    // Vertex line layout: parent bone, position, normal, UV, then
                                    // optionally a link count with bone/weight pairs. With
                                    // attachAllMeshesToRootBone the parent is 0, the root's ID.
                                    string temp = SMDExporter.exportMiscInfo.attachAllMeshesToRootBone ? "0" : boneIndex.ToString();
                                    temp += " " + GetTrimedFloatString(vertex.worldPosition.X) +
                                            " " + GetTrimedFloatString(vertex.worldPosition.Y) +
                                            " " + GetTrimedFloatString(vertex.worldPosition.Z);

                                    Vector3 vNormal = Vector3.Empty;
                                    // The normal comes from the first smooth group that contains
                                    // this polygon, which gives hard edges between groups; with no
                                    // match the zero vector is written.
                                    foreach (VertexSmoothGroup smoothGroup in vertex.smoothGroups)
                                    {
                                        if(BasePolygon.Contains(poly, smoothGroup.polys)){
                                            vNormal = smoothGroup.normal;
                                            break;
                                        }
                                    }
                               
                                    temp += " " + GetTrimedFloatString(vNormal.X) +
                                            " " + GetTrimedFloatString(vNormal.Y) +
                                            " " + GetTrimedFloatString(vNormal.Z);

                                    float u = 0;
                                    float v = 0;
                                    // UVs are chosen the same way, from the first attaching group
                                    // containing this polygon, defaulting to 0,0.
                                    foreach (VertexAttachingGroup attachingGroup in vertex.attachingGroups)
                                    {
                                      if(BasePolygon.Contains(poly, attachingGroup.polys)){
                                          u = attachingGroup.u;
                                          v = attachingGroup.v;
                                          break;
                                      }
                                    }

                                    temp += " " + GetTrimedFloatString(u) +
                                            " " + GetTrimedFloatString(v);

                                    // Bone links are written only when the component exposes
                                    // frames and the vertex has blending indices; otherwise the
                                    // line ends after the UVs.
                                    if(ar_Frames != null && ar_Frames.Length > 0 && vertex.blendingFrameIndices != null && vertex.blendingFrameIndices.Length > 0){
                                        string strInf =  String.Empty;
                                        int  infCount = 0;

                                        for (int k = 0; k < vertex.blendingFrameIndices.Length; k++)
                                        {
                                            int frameIndex = vertex.blendingFrameIndices[k];
                                            float blendingWeight = vertex.blendingWeights[k];
                                            // Indexes beyond the component's frame array are
                                            // skipped and do not count as links.
                                            if(frameIndex < ar_Frames.Length){
                                                FrameDerived frame = ar_Frames[frameIndex];
                                                // Weights on the vertex's own parent bone (component
                                                // frame, or root when attaching all to root) are
                                                // left out of the list. Example: weights 0.7 on the
                                                // component frame and 0.3 on another bone with ID 4
                                                // give "1 4 0.3".
                                                FrameDerived frame_referenceFrame = SMDExporter.exportMiscInfo.attachAllMeshesToRootBone ? characterHolder.CharacterObject.frameRoot : component.frame;

                                                if (frame != frame_referenceFrame)
                                                {
                                                    int infBoneIndex = ((Frame_SMD)fram_frameSMDIndex_Table[frame]).ID;
                                                    strInf += " " + infBoneIndex.ToString() +
                                                              " " + GetTrimedFloatString(blendingWeight);
                                                    infCount++;
                                                }
                                            }
                                        }

                                        // The count must precede the pairs; it counts only the
                                        // links actually written.
                                        temp += " " + infCount.ToString() + strInf;
                                    }
                                    
                                    sr.WriteLine(temp);
                                }
                            }
                        }

                        // Geometry is dropped once written, so the character holder cannot be
                        // exported again from the same component data.
                        component.vertices.Clear();
                        component.edges.Clear();
                        component.polys.Clear();
                    }
                    sr.WriteLine("end");
                    sr.WriteLine(string.Empty);


                    //Write texture files
                    if (ar_skinMaterial.Count > 0)
                    {
                        ArrayList ar_textureFileName;
                        ArrayList ar_byte;
                        ArrayList ar_iniFileInfo;
                        // Returns parallel lists in which a texture name and its bytes share an
                        // index.
                        AnimationStorer.CharacterSourceClerk.GetTextureFileInfo(characterHolder.CharacterObject.characterID, 100, out ar_textureFileName, out ar_byte, out ar_iniFileInfo);

                        foreach (SkinMaterial skinMaterial in ar_skinMaterial)
                        {
                            for (int j = 0; j < ar_textureFileName.Count; j++)
                            {
                                // The first texture whose name matches the material is written to
                                // filePath under its renamed name; write failures are ignored and
                                // the search stops at that match.
                                if ((string)ar_textureFileName[j] == skinMaterial.fileNameOnObject)
                                {
                                    try
                                    {
                                        byte[] arthur = (byte[])ar_byte[j];
                                        FileStream fileStream = new FileStream(filePath + (string)SMDExporter.exportMiscInfo.txFileName_txFilenameNew_table[(string)ar_textureFileName[j]], FileMode.Create);
                                        fileStream.Write(arthur, 0, arthur.Length);
                                        fileStream.Close();
                                    }
                                    catch { }
                                    break;
                                }
                            }
                        }
                    }

                    // Closes the reference file before animation export reuses sr.
                    sr.Close();


                    //Export SMD-animation file
                    string fileNameNoExt = AnimationStorer.GetFileNameNoExtensionFromFullName(fileName);
                    // Suffixes marking reference or collision files are stripped
                    // case-insensitively, so animations are named after the base model. Example:
                    // "hero_ref" with set "walk" gives "hero_walk.smd". A name equal to a suffix
                    // is kept, because the length test is strict.
                    ArrayList removableExtensions = new ArrayList();
                    removableExtensions.Add("_ref");
                    removableExtensions.Add("_reference");
                    removableExtensions.Add("_phycis");
                    removableExtensions.Add("_collision");
                    foreach (string removableExtension in removableExtensions)
                    {
                        if (fileNameNoExt.Length > removableExtension.Length && string.Compare(fileNameNoExt.Substring(fileNameNoExt.Length - removableExtension.Length, removableExtension.Length), removableExtension, true) == 0)
                        {
                            fileNameNoExt = fileNameNoExt.Substring(0, fileNameNoExt.Length - removableExtension.Length);
                        }
                    }


                    if (SMDExporter.exportMiscInfo.animationSets != null && SMDExporter.exportMiscInfo.animationSets.Count > 0)
                    {
                        // Passed by ref to every sampler so one temporary character is shared
                        // across sets and disposed once at the end.
                        Character tempCharacter = null;
                        ArrayList ar_animationError = new ArrayList();
                        foreach (AnimationSampler.AnimationSet animationSet in SMDExporter.exportMiscInfo.animationSets)
                        {
                            try
                            {
                                // Each set gets its own sampler, which receives the up-axis
                                // conversion matrix so keys match the converted reference
                                // geometry.
                                AnimationSampler animationSampler = new AnimationSampler(SMDExporter.exportMiscInfo.productRegistered, this.graphicWindow, SMDExporter.exportMiscInfo.characterHolder.CharacterObject, animationSet, false, GetConvertMatrix(SMDExporter.exportMiscInfo.upAxisType));
                                animationSampler.SampleData(ref tempCharacter);
                                // A sampler with no pose data counts the set as failed rather than
                                // writing an empty file.
                                if (animationSampler.framePoseInfoHolderTable != null && animationSampler.framePoseInfoHolderTable.Values.Count > 0)
                                {
                                    string animationName = filePath + fileNameNoExt + "_" + animationSet.name + ".smd";
                                    using (sr = new System.IO.StreamWriter(animationName))
                                    {
                                        WriteCommonPart(sr, ar_Frame_SMD);

                                        // Default key count, e.g. 30 keys per scale over 2 scales
                                        // gives 61; it is replaced by the pose count of each bone
                                        // with data, so the last matched bone decides the final
                                        // value.
                                        int num = animationSet.keysPerScale * animationSet.maxScaleReading + 1;

                                        Hashtable frame_ar_boneMatrix_Table = new Hashtable();
                                        // Records per bone whether its keys ever change; unchanged
                                        // bones are written only at time 0.
                                        Hashtable frame_forceWriteFrame_Table = new Hashtable();

                                        foreach (Frame_SMD frame_SMD in ar_Frame_SMD)
                                        {
                                            bool forceWriteFrame = false;
                                            foreach (AnimationSampler.FramePoseInfoHolder framePoseInfoHolder in animationSampler.framePoseInfoHolderTable.Values)
                                            {
                                                // Only the first holder matching this bone is used;
                                                // the break below stops the search.
                                                if (framePoseInfoHolder.FramePoseInfos != null && framePoseInfoHolder.FramePoseInfos.Count > 0 && frame_SMD.frame == framePoseInfoHolder.frame)
                                                {
                                                    num = framePoseInfoHolder.FramePoseInfos.Count;
                                                    ArrayList ar_boneMatrix = new ArrayList();
                                                    frame_ar_boneMatrix_Table[frame_SMD] = ar_boneMatrix;
                                                    for (int i = 0; i < framePoseInfoHolder.FramePoseInfos.Count; i++)
                                                    {
                                                        AnimationSampler.FramePoseInfoHolder.FramePoseInfo framePoseInfo = (AnimationSampler.FramePoseInfoHolder.FramePoseInfo)framePoseInfoHolder.FramePoseInfos[i];
                                                        BoneMatrix boneMatrix = new BoneMatrix(frame_SMD.ID);
                                                        boneMatrix.vPosition = framePoseInfo.translate;
                                                        boneMatrix.xAngle = framePoseInfo.angleX_zyx;
                                                        boneMatrix.yAngle = framePoseInfo.angleY_zyx;
                                                        boneMatrix.zAngle = framePoseInfo.angleZ_zyx;
                                                        ar_boneMatrix.Add(boneMatrix);

                                                        //Determine whether the frame be written out itself
                                                        if (!forceWriteFrame && i > 0)
                                                        {
                                                            BoneMatrix boneMatrix_Last = (BoneMatrix)ar_boneMatrix[0];
                                                            // Angles use this as an absolute tolerance;
                                                            // positions use it as a fraction of the larger
                                                            // coordinate.
                                                            float inconsistencyPercentage = 0.000001f;

                                                            if (Math.Abs(boneMatrix.xAngle - boneMatrix_Last.xAngle) > inconsistencyPercentage)
                                                                forceWriteFrame = true;
                                                            if (!forceWriteFrame)
                                                            {
                                                                if (Math.Abs(boneMatrix.yAngle - boneMatrix_Last.yAngle) > inconsistencyPercentage) forceWriteFrame = true;
                                                                if (!forceWriteFrame)
                                                                {
                                                                    if (Math.Abs(boneMatrix.zAngle - boneMatrix_Last.zAngle) > inconsistencyPercentage) forceWriteFrame = true;

                                                                    if (!forceWriteFrame)
                                                                    {
                                                                        float a_x = Math.Abs(boneMatrix.vPosition.X - boneMatrix_Last.vPosition.X);
                                                                        // The scale is the absolute value of the larger
                                                                        // signed coordinate, not the larger magnitude.
                                                                        // Example: -5 and -5.001 give threshold 5e-6 against
                                                                        // a difference of 0.001, so the bone is marked as
                                                                        // changing; with both values 0 any difference
                                                                        // counts.
                                                                        float a_b = Math.Abs(Math.Max(boneMatrix.vPosition.X, boneMatrix_Last.vPosition.X));
                                                                        if (a_x > inconsistencyPercentage * a_b) forceWriteFrame = true;
                                                                        if (!forceWriteFrame)
                                                                        {
                                                                            float a_y = Math.Abs(boneMatrix.vPosition.Y - boneMatrix_Last.vPosition.Y);
                                                                            float a_z = Math.Abs(Math.Max(boneMatrix.vPosition.Y, boneMatrix_Last.vPosition.Y));
                                                                            if (a_y > inconsistencyPercentage * a_z) forceWriteFrame = true;
                                                                            if (!forceWriteFrame)
                                                                            {
                                                                                float a_z1 = Math.Abs(boneMatrix.vPosition.Z - boneMatrix_Last.vPosition.Z);
                                                                                float a_z2 = Math.Abs(Math.Max(boneMatrix.vPosition.Z, boneMatrix_Last.vPosition.Z));
                                                                                if (a_z1 > inconsistencyPercentage * a_z2) forceWriteFrame = true;
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    break;
                                                }
                                            }
                                            // Stored for every bone, including bones without
                                            // samples, so the cast in the write loop always finds
                                            // a value.
                                            frame_forceWriteFrame_Table[frame_SMD] = forceWriteFrame;
                                        }

                                        // Sampled data is already copied into BoneMatrix lists, so
                                        // the sampler's table can be emptied.
                                        animationSampler.framePoseInfoHolderTable.Clear();




                                        sr.WriteLine("skeleton");

                                        // Every time line is written, even when no bone line
                                        // follows it.
                                        for (int n = 0; n < num; n++)
                                        {
                                            sr.WriteLine("time " + n.ToString());

                                            foreach (Frame_SMD frame_SMD in ar_Frame_SMD)
                                            {
                                                // Time 0 writes every bone with data; later times
                                                // only bones flagged as changing. Bones with no
                                                // samples are never written.
                                                if (n <= 0 || (bool)frame_forceWriteFrame_Table[frame_SMD])
                                                {
                                                    ArrayList ar_boneMatrix = (ArrayList)frame_ar_boneMatrix_Table[frame_SMD];
                                                    // Times past a bone's own key count are skipped for
                                                    // that bone.
                                                    if (ar_boneMatrix != null && n < ar_boneMatrix.Count)
                                                    {
                                                        BoneMatrix boneMatrix = (BoneMatrix)ar_boneMatrix[n];
                                                        //ID
                                                        string str = boneMatrix.boneIndex.ToString();
                                                        //Position
                                                        str += " " + GetTrimedFloatString(boneMatrix.vPosition.X) +
                                                                " " + GetTrimedFloatString(boneMatrix.vPosition.Y) +
                                                                " " + GetTrimedFloatString(boneMatrix.vPosition.Z);
                                                        //Angles
                                                        str += " " + GetTrimedFloatString(boneMatrix.xAngle) +
                                                                " " + GetTrimedFloatString(boneMatrix.yAngle) +
                                                                " " + GetTrimedFloatString(boneMatrix.zAngle);
                                                        sr.WriteLine(str);
                                                    }
                                                }
                                            }

                                        }
                                        sr.WriteLine("end");

                                        sr.Close();
                                    }
                                }
                                else
                                {
                                    // Failed sets are collected and reported together, so one bad
                                    // set does not stop the others.
                                    ar_animationError.Add(animationSet);
                                }
                            }
                            catch
                            {
                                // Any exception while sampling or writing marks the set as failed;
                                // a partly written file may stay on disk.
                                ar_animationError.Add(animationSet);
                            }

                        }

                        if (ar_animationError.Count > 0)
                        {
                            // One message lists every failed set name, one per line.
                            string txtError = "Failed to export the following animations:\r\n\r\n";
                            foreach (AnimationSampler.AnimationSet animationSet in ar_animationError)
                            {
                                txtError += animationSet.name + "\r\n";
                            }
                            MessageBox.Show(txtError, "", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }


                        // Released here, after all sets have used it.
                        if (tempCharacter != null)
                        {
                            tempCharacter.Dispose();
                        }
                    }

                }
            }
            /// <summary>
            /// Preorder recursion: the frame, then its children through the first-child link, then
            /// its siblings with the same parent, with ID equal to the list count at insertion.
            /// Example: name Hip is quoted to 5 characters and padded to 16; parent -1 becomes "-1
            /// " at three characters. Sibling chains also deepen the recursion.
            /// </summary>
            void BuildSMDFrames(FrameDerived frame, Frame_SMD frame_SMD_Parent, ArrayList ar_frame_SMD)
            {
                Frame_SMD frame_SMD = new Frame_SMD();
                frame_SMD.frame = frame;
                frame_SMD.name = frame.Name;
                frame_SMD.printName = "\"" + frame_SMD.name + "\"";
                if (frame_SMD.printName.Length < 16)
                {
                    String extraSpaceString = String.Empty;
                    for (int i = 0; i < 16 - frame_SMD.printName.Length; i++)
                        extraSpaceString += " ";
                    frame_SMD.printName += extraSpaceString;
                }

                frame_SMD.ID = ar_frame_SMD.Count;
                if (frame_SMD_Parent != null)
                {
                    frame_SMD.parentID = frame_SMD_Parent.ID;
                }
                else
                {
                    frame_SMD.parentID = -1;
                }
                // Holds the parent's bone record, not the scene frame.
                frame_SMD.parentFrame = frame_SMD_Parent;

                frame_SMD.strParentID = frame_SMD.parentID.ToString();
                if (frame_SMD.strParentID.Length < 3)
                {
                    String extraSpaceString = String.Empty;
                    for (int i = 0; i < 3 - frame_SMD.strParentID.Length; i++)
                        extraSpaceString += " ";
                    frame_SMD.strParentID += extraSpaceString;
                }

                ar_frame_SMD.Add(frame_SMD);

                if (frame.FrameFirstChild != null)
                {
                    BuildSMDFrames((FrameDerived)frame.FrameFirstChild, frame_SMD, ar_frame_SMD);
                }
                if (frame.FrameSibling != null)
                {
                    BuildSMDFrames((FrameDerived)frame.FrameSibling, frame_SMD_Parent, ar_frame_SMD);
                }
            }
            /// <summary>
            /// Bones read from a skeleton section, in file order, with views of parent IDs, IDs and
            /// root bones.
            /// </summary>
            private class Joints
            {
                private Object_SMD obj_SMD;
                public ArrayList frames = new ArrayList();

                public Joints(Object_SMD obj_SMD)
                {
                    this.obj_SMD = obj_SMD;
                }

                /// <summary>
                /// Parent IDs in list order, parallel to HierarchList; null rather than an empty
                /// array when there are no bones.
                /// </summary>
                public int[] HierarchListParent
                {
                    get
                    {
                        if (frames.Count > 0)
                        {
                            int[] hierarchList_Parent = new int[frames.Count];
                            for (int i = 0; i < hierarchList_Parent.Length; i++)
                            {
                                Frame_SMD frame_SMD = (Frame_SMD)frames[i];
                                hierarchList_Parent[i] = frame_SMD.parentID;
                            }
                            return hierarchList_Parent;
                        }
                        return null;
                    }
                }
                public int[] HierarchList
                {
                    get
                    {
                        if (frames.Count > 0)
                        {
                            int[] hierarchList = new int[frames.Count];
                            for (int i = 0; i < hierarchList.Length; i++)
                            {
                                Frame_SMD frame_SMD = (Frame_SMD)frames[i];
                                hierarchList[i] = frame_SMD.ID;
                            }

                            return hierarchList;
                        }
                        return null;
                    }
                }
                /// <summary>
                /// Root bones are those with a negative parent ID; null when there are none.
                /// </summary>
                public ArrayList HeadFrames
                {
                    get
                    {
                        ArrayList ar_frame = new ArrayList();
                        foreach (Frame_SMD frame_SMD in frames)
                        {
                            if (frame_SMD.parentID < 0) ar_frame.Add(frame_SMD);
                        }
                        if (ar_frame.Count > 0)
                        {
                            return ar_frame;
                        }
                        return null;
                    }
                }

                /// <summary>
                /// Reads bone lines until the first word is "end", then links and renames; reaching
                /// end of stream first throws.
                /// </summary>
                public void Read(System.IO.StreamReader sr)
                {
                    do
                    {
                        char[] line = ReadLine(sr);

                        if (line != null)
                        {
                            string[] words = GetWords(line);
                            if (words != null)
                            {
                                if (words[0] == "end")
                                {
                                    Frame_SMD frame_SMD_Parent;
                                    //Update parents and children
                                    foreach (Frame_SMD frame_SMD in frames)
                                    {
                                        // Roots keep parentID -1 and get no parent link.
                                        if (frame_SMD.parentID != -1)
                                        {
                                            frame_SMD_Parent = null;
                                            foreach (Frame_SMD tempFrame_Parent in frames)
                                            {
                                                // A bone never becomes its own parent; with
                                                // duplicate IDs the first other match wins, and a
                                                // parent ID with no match throws.
                                                if (tempFrame_Parent.ID == frame_SMD.parentID && tempFrame_Parent != frame_SMD)
                                                {
                                                    frame_SMD_Parent = tempFrame_Parent;
                                                    break;
                                                }
                                            }
                                            if (frame_SMD_Parent != null)
                                            {
                                                frame_SMD.parentFrame = frame_SMD_Parent;
                                                frame_SMD_Parent.childFrames.Add(frame_SMD);
                                            }
                                            else
                                            {
                                                throw (new Exception());
                                            }
                                        }
                                    }

                                    //Update Names
                                    ArrayList ar_ExistingNames = new ArrayList();
                                    foreach (Frame_SMD frame_SMD in frames)
                                    {
                                        string name = frame_SMD.name;
                                        // Empty names start from "Bone_01"; all names are then
                                        // made unique against those already assigned, in list
                                        // order.
                                        if (name == null || name == String.Empty) name = "Bone_01";
                                        name = My3DUtil.GetUniqueName(ar_ExistingNames, name);
                                        frame_SMD.name = name;
                                        ar_ExistingNames.Add(name);
                                    }

                                    return;
                                }
                                else
                                {
                                    // Any non-end line is parsed as ID, name and parent ID.
                                    frames.Add(new Frame_SMD(words));
                                }
                            }
                        }
                        else
                        {
                            break;
                        }
                    } while (true);

                    throw (new Exception());
                }
            }

            private partial class Mesh
            {
                private Object_SMD obj_SMD;

                /// <summary>
                /// Bone index the mesh belongs to, set at construction; triangles and skin bones
                /// are collected per mesh.
                /// </summary>
                public int boneIndex;
                public ArrayList triagles = new ArrayList();
                public ArrayList skinBones;

                public FrameDerived frame;
                public string name;

                public Mesh(Object_SMD obj_SMD, int boneIndex)
                {
                    this.obj_SMD = obj_SMD;
                    this.boneIndex = boneIndex;
                }
            }

            /// <summary>
            /// One bone record, used by export (scene frame, padded print name and parent ID text)
            /// and by reading (parsed ID, name and parent).
            /// </summary>
            private class Frame_SMD
            {
                public string name;
                public string printName;
                public int ID;
                /// <summary>
                /// Defaults to -1 so a bone with no parent set counts as a root.
                /// </summary>
                public int parentID = -1;
                public string strParentID;
                public Frame_SMD parentFrame;
                public ArrayList childFrames = new ArrayList();
                public FrameDerived frame;

                public Frame_SMD()
                {
                }
                /// <summary>
                /// Expects at least three words; int.Parse throws on non-numeric ID or parent text.
                /// </summary>
                public Frame_SMD(string[] words)
                {
                    ID = int.Parse(words[0]);
                    name = words[1];
                    parentID = int.Parse(words[2]);
                }

            }

        }

        #endregion
    }
}
